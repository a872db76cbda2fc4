namespace CanLink.Core.Exceptions;

/// <summary>
/// CAN 通道级别异常
/// </summary>
/// <example>
/// <code>
/// try
/// {
///     await channel.StartAsync();
/// }
/// catch (CanChannelException ex)
/// {
///     Console.WriteLine($"通道 {ex.ChannelIndex} 启动失败: {ex.Message}");
/// }
/// </code>
/// </example>
public sealed class CanChannelException : CanLinkException
{
    /// <summary>上报该异常的 CAN 通道索引</summary>
    public uint ChannelIndex { get; }

    /// <summary>
    /// 构造一个绑定到指定 CAN 通道的异常
    /// </summary>
    public CanChannelException(uint channelIndex, string message)
        : base($"通道 {channelIndex}: {message}")
    {
        // The index is also kept as a property, so handlers can read it without parsing the
        // message prefix.
        ChannelIndex = channelIndex;
    }

    /// <summary>
    /// 构造一个绑定到指定 CAN 通道、并包裹内部异常的对象。
    /// </summary>
    public CanChannelException(uint channelIndex, string message, Exception innerException)
        : base($"通道 {channelIndex}: {message}", innerException)
    {
        // Same index rule as the two-argument form. The cause stays available as InnerException.
        ChannelIndex = channelIndex;
    }
}
