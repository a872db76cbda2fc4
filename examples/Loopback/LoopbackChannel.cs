// Stand-in for an adapter driver: no CAN hardware is attached, so frames sent on this channel go
// onto an in-memory bus and are read back from it. Real drivers come from the library's callers.
using System.Collections.Concurrent;

using CanLink.Core;

namespace Loopback;

/// <summary>
/// 内存回环通道（代替适配器驱动）：发送的帧放入内存总线，接收泵再从中取回
/// </summary>
public sealed class LoopbackChannel(CanChannelConfig config) : CanChannelBase(config)
{
    private readonly ConcurrentQueue<CanFrame> _bus = new();

    /// <inheritdoc />
    protected override int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken)
    {
        int count = 0;
        while (count < buffer.Length && _bus.TryDequeue(out CanFrame frame))
        {
            buffer[count++] = frame;
        }

        return count;
    }

    /// <inheritdoc />
    protected override ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        _bus.Enqueue(frame);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    protected override ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken)
    {
        _bus.Clear();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default)
    {
        Config.BaudRate = baudRate;
        return ValueTask.CompletedTask;
    }
}
