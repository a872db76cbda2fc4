namespace CanLink.Core.Exceptions;

/// <summary>
/// CAN 连接异常（设备级别）
/// </summary>
/// <example>
/// <code>
/// try
/// {
///     await device.ConnectAsync();
/// }
/// catch (CanConnectionException ex)
/// {
///     Console.WriteLine($"连接失败: {ex.Message}");
/// }
/// </code>
/// </example>
public sealed class CanConnectionException : CanLinkException
{
    /// <summary>
    /// 构造一个仅含消息的设备连接异常
    /// </summary>
    public CanConnectionException(string message) : base(message)
    {
    }

    /// <summary>
    /// 构造一个包裹内部异常的设备连接异常
    /// </summary>
    public CanConnectionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
