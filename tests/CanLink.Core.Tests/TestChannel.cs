/*
 * Test double for CanChannelBase. The pump reads frames from Bus, sent frames are recorded in
 * Sent, and tests steer faults and blocking through public queues, SendFault and SendGate. Each
 * ReadFrames call first throws the next queued ReadFaults entry, if there is one, and otherwise
 * drains Bus into the given span. The error and close hooks record into queues and counters that
 * the tests check. WaitUntil and ReadIds are the helpers that tests use to await background
 * results.
 */
using System.Collections.Concurrent;

using CanLink.Core;

namespace CanLink.Core.Tests;

/// <summary>
/// 测试用通道，代替适配器驱动：接收帧来自 <see cref="Bus"/>，发送的帧记入 <see cref="Sent"/>
/// </summary>
internal sealed class TestChannel(CanChannelConfig config, bool blocking = false) : CanChannelBase(config)
{
    public ConcurrentQueue<CanFrame> Bus { get; } = new();
    /// <summary>ReadFrames 依次抛出的异常</summary>
    public ConcurrentQueue<Exception> ReadFaults { get; } = new();
    public ConcurrentQueue<CanFrame> Sent { get; } = new();
    /// <summary>
    /// Holds the length of each batch passed to SendFramesAsync, in call order.
    /// </summary>
    public ConcurrentQueue<int> SendBatches { get; } = new();
    /// <summary>关闭时 SendFrameAsync 在记录帧之后阻塞，直到再次打开</summary>
    public ManualResetEventSlim SendGate { get; } = new(true);
    /// <summary>
    /// When set, every SendFrameAsync call throws it before recording the frame.
    /// </summary>
    public Exception? SendFault { get; set; }
    public ConcurrentQueue<Exception> ReadErrors { get; } = new();
    public ConcurrentQueue<Exception> SendErrors { get; } = new();
    /// <summary>
    /// These are fields rather than properties so that Interlocked can update them by reference.
    /// </summary>
    public int HardwareClears;
    public int Closes;

    protected override bool SupportsBlockingRead => blocking;

    /// <summary>
    /// Defaults: capacity 1000, DropOldest, auto clear on, send queue 65536, batch size 64.
    /// </summary>
    public static CanChannelConfig Config0(int capacity = 1000, BufferFullMode mode = BufferFullMode.DropOldest,
        bool autoClear = true, int sendQueueCapacity = 65536, int sendBatchSize = 64) => new()
    {
        Index = 0,
        BaudRate = CanBaudRate.Baud500K,
        ReceiveBufferCapacity = capacity,
        FullMode = mode,
        AutoClearHardwareBuffer = autoClear,
        SendQueueCapacity = sendQueueCapacity,
        SendBatchSize = sendBatchSize,
    };

    public void Put(params uint[] ids)
    {
        foreach (uint id in ids)
        {
            // The payload is the low byte of the ID, for example 0x7FF gives 0xFF.
            Bus.Enqueue(CanFrame.Create(id, [(byte)id]));
        }
    }

    protected override int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken)
    {
        // Only one fault is thrown per call, and it is thrown before Bus is touched, so no queued
        // frame is lost.
        if (ReadFaults.TryDequeue(out Exception? fault))
        {
            throw fault;
        }

        int count = 0;
        while (count < buffer.Length && Bus.TryDequeue(out CanFrame frame))
        {
            buffer[count++] = frame;
        }

        // A non-blocking read of an empty bus returns 0 at once.
        if (count == 0 && blocking)
        {
            // A blocking driver waits up to ReadWaitTimeMs for a frame.
            Thread.Sleep(ReadWaitTimeMs);
        }

        return count;
    }

    protected override ValueTask SendFramesAsync(ReadOnlyMemory<CanFrame> frames, CancellationToken cancellationToken)
    {
        SendBatches.Enqueue(frames.Length);
        // The batch size is recorded first, then the base implementation handles the frames.
        return base.SendFramesAsync(frames, cancellationToken);
    }

    protected override ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        if (SendFault is not null)
        {
            throw SendFault;
        }

        Sent.Enqueue(frame);
        // The wait comes after the frame is recorded, so a test can see a frame in Sent while its
        // send is still in progress.
        SendGate.Wait();
        return ValueTask.CompletedTask;
    }

    protected override ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref HardwareClears);
        Bus.Clear();
        return ValueTask.CompletedTask;
    }

    public override ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default)
    {
        Config.BaudRate = baudRate;
        return ValueTask.CompletedTask;
    }

    protected override void OnReadError(Exception exception) => ReadErrors.Enqueue(exception);

    protected override void OnSendError(Exception exception) => SendErrors.Enqueue(exception);

    protected override void OnClosed() => Interlocked.Increment(ref Closes);

    /// <summary>等待条件成立，最多 5 秒</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 5 s");
            await Task.Delay(5);
        }
    }

    /// <summary>从 ReadAllAsync 读取 count 帧的 ID，最多等待 5 秒</summary>
    public async Task<uint[]> ReadIds(int count)
    {
        // The token bounds the whole read at five seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var ids = new List<uint>();
        await foreach (CanFrame frame in ReadAllAsync(cts.Token))
        {
            ids.Add(frame.Id);
            if (ids.Count == count)
            {
                break;
            }
        }

        // The array can hold fewer than count IDs if the enumeration ends early, for example after
        // StopAsync.
        return [.. ids];
    }
}
