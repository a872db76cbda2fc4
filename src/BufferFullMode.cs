namespace CanLink.Core;

/// <summary>
/// 接收通道满时的处理策略
/// </summary>
/// <remarks>
/// 指定当接收通道达到其 <see cref="CanChannelConfig.ReceiveBufferCapacity"/> 容量上限、
/// 需要按该策略决定如何为下一帧腾出空间时的行为。
/// </remarks>
public enum BufferFullMode
{
    /// <summary>
    /// 等待缓冲区可用
    /// </summary>
    Wait,

    /// <summary>
    /// 丢弃最旧的帧
    /// </summary>
    DropOldest,

    /// <summary>
    /// 丢弃最新的帧
    /// </summary>
    DropNewest,
}
