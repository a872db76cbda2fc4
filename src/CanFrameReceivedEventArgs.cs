namespace CanLink.Core;

/// <summary>
/// CAN 帧接收事件参数
/// </summary>
/// <remarks>
/// 收到新帧时携带一个 <see cref="CanFrame"/> 载荷。
/// </remarks>
public sealed class CanFrameReceivedEventArgs : EventArgs
{
    /// <summary>
    /// 事件携带的接收到的 CAN 帧
    /// </summary>
    public required CanFrame Frame { get; init; }

    /// <summary>接收该帧的 CAN 通道索引</summary>
    public required uint ChannelIndex { get; init; }

    /// <summary>事件发生时间（默认为构造时刻）</summary>
    public DateTimeOffset EventTime { get; init; } = DateTimeOffset.Now;
}
