namespace CanLink.Core.Exceptions;

/// <summary>
/// 库基础异常
/// </summary>
/// <remarks>
/// 所有来自 CanLink 的异常的基础类，便于调用方用一个 <c>catch</c> 兜底。
/// 具体异常类型请继承此类。
/// </remarks>
/// <example>
/// <code>
/// try
/// {
///     await channel.SendAsync(frame);
/// }
/// catch (CanLinkException ex)
/// {
///     // 处理所有 CanLink 异常
///     Console.WriteLine($"CanLink 错误: {ex.Message}");
/// }
/// </code>
/// </example>
public abstract class CanLinkException : Exception
{
    /// <summary>
    /// 构造一个携带错误描述的 <see cref="CanLinkException"/>。
    /// </summary>
    /// <param name="message">描述错误的消息。</param>
    protected CanLinkException(string message) : base(message)
    {
    }

    /// <summary>
    /// 构造一个携带错误描述与内部异常的 <see cref="CanLinkException"/>。
    /// </summary>
    /// <param name="message">描述错误的消息。</param>
    /// <param name="innerException">触发该异常的原始异常，作为 <see cref="Exception.InnerException"/> 保存。</param>
    protected CanLinkException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
