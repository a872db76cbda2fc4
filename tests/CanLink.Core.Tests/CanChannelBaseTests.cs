/*
 * xUnit tests of the channel base class, driven through TestChannel: the receive pump and its
 * buffer modes, the start, stop and close lifecycle, and the send queue. Each test builds its own
 * channel from TestChannel.Config0, feeds frames onto its Bus with Put, and checks results through
 * ReadIds, the counters and the errors and closes that TestChannel records. States reached on
 * background work are awaited with WaitUntil, which fails after five seconds.
 */
using System.Diagnostics;

using CanLink.Core;
using CanLink.Core.Exceptions;

namespace CanLink.Core.Tests;

public class ReceiveTests
{
    /// <summary>
    /// Runs once with a driver that returns at once on an empty read and once with one that sleeps
    /// ReadWaitTimeMs, so both read styles are covered.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StartAsync_ClearsHardwareThenDeliversFramesInOrder(bool blocking)
    {
        var channel = new TestChannel(TestChannel.Config0(), blocking);
        // Frame 0x7FF is on the bus before start, and Config0 turns AutoClearHardwareBuffer on, so
        // StartAsync clears it. Only 1, 2 and 3 are read afterwards, and HardwareClears is exactly
        // 1.
        channel.Put(0x7FF);
        await channel.StartAsync();
        Assert.Equal(1, channel.HardwareClears);

        channel.Put(1, 2, 3);
        Assert.Equal(new uint[] { 1, 2, 3 }, await channel.ReadIds(3));
        Assert.Equal(3, channel.ReceivedFrames);
        await channel.CloseAsync();
    }

    [Fact]
    public async Task StopAsync_EndsAwaitForeachAfterBufferedFrames()
    {
        var channel = new TestChannel(TestChannel.Config0());
        await channel.StartAsync();
        // The reader starts before any frame arrives and asks for more than will ever come, so
        // only StopAsync can end it. After the stop, it must still yield the two frames that were
        // already received.
        Task<uint[]> reader = channel.ReadIds(int.MaxValue);
        channel.Put(1, 2);
        // Waiting for the counter ensures both frames are in the receive buffer before the stop
        // begins.
        await TestChannel.WaitUntil(() => channel.ReceivedFrames == 2);

        await channel.StopAsync();
        Assert.Equal(new uint[] { 1, 2 }, await reader);
    }

    /// <summary>
    /// With capacity 2 and frames 0 to 3, DropOldest keeps the last two (2, 3) and DropNewest keeps
    /// the first two (0, 1). Either way, exactly two are counted as dropped.
    /// </summary>
    [Theory]
    [InlineData(BufferFullMode.DropOldest, new uint[] { 2, 3 })]
    [InlineData(BufferFullMode.DropNewest, new uint[] { 0, 1 })]
    public async Task FullBuffer_KeepsFramesByModeAndCountsDropped(BufferFullMode mode, uint[] kept)
    {
        // AutoClear is off so the frames put before start survive StartAsync.
        var channel = new TestChannel(TestChannel.Config0(capacity: 2, mode: mode, autoClear: false));
        channel.Put(0, 1, 2, 3);
        await channel.StartAsync();
        await TestChannel.WaitUntil(() => channel.DroppedFrames == 2);

        // Stopping first lets ReadIds(int.MaxValue) return just the buffered frames instead of
        // running into its five-second limit.
        await channel.StopAsync();
        Assert.Equal(kept, await channel.ReadIds(int.MaxValue));
        Assert.Equal(2, channel.DroppedFrames);
    }

    [Fact]
    public async Task WaitMode_HoldsFramesUntilReadAndStopEndsWaitingPump()
    {
        // In Wait mode the bus can empty while only two frames fit in the buffer. The test then
        // expects all six frames in order and none dropped, so a full buffer holds frames back
        // instead of discarding them.
        var channel = new TestChannel(TestChannel.Config0(capacity: 2, mode: BufferFullMode.Wait, autoClear: false));
        channel.Put(0, 1, 2, 3, 4, 5);
        await channel.StartAsync();
        await TestChannel.WaitUntil(() => channel.Bus.IsEmpty);

        Assert.Equal(new uint[] { 0, 1, 2, 3, 4, 5 }, await channel.ReadIds(6));
        Assert.Equal(0, channel.DroppedFrames);
        await TestChannel.WaitUntil(() => channel.ReceivedFrames == 6);

        // Three more frames fill the buffer and leave the pump waiting with the third.
        channel.Put(6, 7, 8);
        await TestChannel.WaitUntil(() => channel.Bus.IsEmpty);
        // The pause gives the pump time to block on the full buffer before the stop is requested.
        await Task.Delay(50);
        var watch = Stopwatch.StartNew();
        await channel.StopAsync();
        // A stop must also end a pump that is blocked in Wait mode; two seconds is the bound
        // allowed here.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2), $"stop took {watch.Elapsed}");
        Assert.False(channel.IsRunning);
    }

    [Fact]
    public async Task ReadFrames_ChannelExceptionEndsPumpAndReadAllAsyncThrowsIt()
    {
        var channel = new TestChannel(TestChannel.Config0());
        var fault = new CanChannelException(0, "unplugged");
        channel.ReadFaults.Enqueue(fault);
        await channel.StartAsync();

        // A CanChannelException from ReadFrames is fatal. ReadAllAsync rethrows that same
        // instance, OnReadError sees it exactly once, and the pump stops running.
        Assert.Same(fault, await Assert.ThrowsAsync<CanChannelException>(() => channel.ReadIds(1)));
        Assert.Equal([fault], channel.ReadErrors);
        await TestChannel.WaitUntil(() => !channel.IsRunning);
    }

    [Fact]
    public async Task ReadFrames_OtherExceptionReachesOnReadErrorAndReadingGoesOn()
    {
        // Any other exception is passed to OnReadError, but the pump keeps reading, so a frame put
        // after the fault is still delivered.
        var channel = new TestChannel(TestChannel.Config0());
        var fault = new InvalidOperationException("glitch");
        channel.ReadFaults.Enqueue(fault);
        await channel.StartAsync();
        channel.Put(1);

        Assert.Equal(new uint[] { 1 }, await channel.ReadIds(1));
        Assert.Equal([fault], channel.ReadErrors);
        Assert.True(channel.IsRunning);
        await channel.CloseAsync();
    }

    [Fact]
    public async Task ClearBufferAsync_DropsUnreadFramesAndClearsHardware()
    {
        // AutoClear is off, so the one hardware clear counted can only come from ClearBufferAsync.
        var channel = new TestChannel(TestChannel.Config0(autoClear: false));
        await channel.StartAsync();
        channel.Put(1, 2);
        await TestChannel.WaitUntil(() => channel.ReceivedFrames == 2);

        // Frames 1 and 2 are unread in the receive buffer. The next read returns 3, which shows
        // the clear discarded both.
        await channel.ClearBufferAsync();
        Assert.Equal(1, channel.HardwareClears);
        channel.Put(3);
        Assert.Equal(new uint[] { 3 }, await channel.ReadIds(1));
        await channel.CloseAsync();
    }
}

public class LifecycleTests
{
    [Fact]
    public async Task Restart_AfterStopWithFrameUnread_DeliversNewFrame()
    {
        // Frame 1 is left unread when the channel stops. After the restart, the first frame read
        // must be 2, and frame 1 must not count as dropped.
        var channel = new TestChannel(TestChannel.Config0());
        await channel.StartAsync();
        channel.Put(1);
        await TestChannel.WaitUntil(() => channel.ReceivedFrames == 1);
        await channel.StopAsync();

        await channel.StartAsync();
        channel.Put(2);
        Assert.Equal(new uint[] { 2 }, await channel.ReadIds(1));
        Assert.Equal(0, channel.DroppedFrames);
        await channel.CloseAsync();
    }

    [Fact]
    public async Task Restart_AfterFatalErrorOnFirstRead_StartsPumpAgain()
    {
        // A fatal fault on the very first read stops the pump; a second StartAsync must bring it
        // back.
        var channel = new TestChannel(TestChannel.Config0());
        channel.ReadFaults.Enqueue(new CanChannelException(0, "unplugged"));
        await channel.StartAsync();
        await TestChannel.WaitUntil(() => !channel.IsRunning);

        await channel.StartAsync();
        Assert.True(channel.IsRunning);
        channel.Put(1);
        Assert.Equal(new uint[] { 1 }, await channel.ReadIds(1));
        await channel.CloseAsync();
    }

    [Fact]
    public async Task CloseAsync_IsFinal()
    {
        // After CloseAsync, OnClosed has run once, StartAsync fails with CanChannelException, and
        // SendAsync fails with CanSendException.
        var channel = new TestChannel(TestChannel.Config0());
        await channel.StartAsync();
        await channel.CloseAsync();

        Assert.True(channel.IsClosed);
        Assert.Equal(1, channel.Closes);
        await Assert.ThrowsAsync<CanChannelException>(() => channel.StartAsync().AsTask());
        await Assert.ThrowsAsync<CanSendException>(() => channel.SendAsync(CanFrame.Create(1, [])).AsTask());
    }
}

public class SendTests
{
    private static CanFrame Frame(uint id) => CanFrame.Create(id, [(byte)id]);

    [Fact]
    public async Task SendAsync_CompletesOnceFrameReachedDriverInOrderAndBatches()
    {
        // The gate is closed, so the driver records frame 0 and then blocks. sends[0] still being
        // incomplete shows that SendAsync waits for the driver to return. Once the gate opens,
        // five frames arrive in order in batches of at most two.
        var channel = new TestChannel(TestChannel.Config0(sendBatchSize: 2));
        channel.SendGate.Reset();
        Task[] sends = [.. Enumerable.Range(0, 5).Select(i => channel.SendAsync(Frame((uint)i)).AsTask())];
        await TestChannel.WaitUntil(() => channel.Sent.Count == 1);
        Assert.False(sends[0].IsCompleted);

        channel.SendGate.Set();
        await Task.WhenAll(sends).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal([0u, 1u, 2u, 3u, 4u], channel.Sent.Select(f => f.Id));
        Assert.Equal(5, channel.SendBatches.Sum());
        Assert.Equal(2, channel.SendBatches.Max());
        await channel.CloseAsync();
    }

    [Fact]
    public async Task SendAsync_RefusesFullQueueAndCancelledToken_AndStopCancelsQueued()
    {
        // Queue capacity 1: frame 0 is held in the driver, frame 1 fills the queue, frame 2 is
        // refused and counted, and an already-cancelled token fails without queueing. That leaves
        // one pending send.
        var channel = new TestChannel(TestChannel.Config0(sendQueueCapacity: 1));
        channel.SendGate.Reset();
        Task first = channel.SendAsync(Frame(0)).AsTask();
        await TestChannel.WaitUntil(() => channel.Sent.Count == 1);
        Task queued = channel.SendAsync(Frame(1)).AsTask();

        await Assert.ThrowsAsync<CanSendException>(() => channel.SendAsync(Frame(2)).AsTask());
        Assert.Equal(1, channel.SendQueueRejectedCount);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => channel.SendAsync(Frame(3), new CancellationToken(true)).AsTask());
        Assert.Equal(1, channel.PendingSendCount);

        // The driver finishes frame 0 only after the stop has begun, so frame 1 is still queued.
        _ = Task.Delay(200).ContinueWith(_ => channel.SendGate.Set());
        await channel.StopAsync();
        await first;
        // The stop lets the frame in the driver finish but cancels the one still queued, so only
        // frame 0 reached the driver.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued);
        Assert.Equal([0u], channel.Sent.Select(f => f.Id));
    }

    [Fact]
    public async Task SendAsync_FailingDriverFailsCallAndReachesOnSendError()
    {
        var channel = new TestChannel(TestChannel.Config0());
        var fault = new IOException("bus off");
        // With SendFault set, the driver throws. SendAsync fails with that same exception, and
        // OnSendError receives it.
        channel.SendFault = fault;

        Assert.Same(fault, await Assert.ThrowsAsync<IOException>(() => channel.SendAsync(Frame(1)).AsTask()));
        Assert.Equal([fault], channel.SendErrors);
        await channel.CloseAsync();
    }
}
