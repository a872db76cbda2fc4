using System.Collections.Concurrent;
using System.Threading.Channels;

using CanLink.Core.Exceptions;

namespace CanLink.Core;

/// <summary>
/// CAN 通道抽象基类
/// </summary>
/// <remarks>
/// 本类（通用基类）实现：
/// <list type="bullet">
/// <item><description>生命周期：<see cref="StartAsync"/> / <see cref="StopAsync"/> / <see cref="CloseAsync"/>，
/// 受 <b>生命周期锁</b> 串行化；</description></item>
/// <item><description><b>接收泵</b>：专用后台线程循环调用 <see cref="ReadFrames"/>，把帧写入有界接收通道；</description></item>
/// <item><description><b>发送泵</b>：<see cref="SendAsync"/> 将请求放入发送队列，专用后台线程批量取出并调用
/// <see cref="SendFramesAsync"/>。</description></item>
/// </list>
/// 派生类实现：<see cref="ReadFrames"/>、<see cref="SendFrameAsync"/>、<see cref="ClearHardwareBufferAsync"/>、
/// <see cref="UpdateBaudRateAsync"/>。
/// 若底层读取 <b>支持阻塞</b>，将 <see cref="SupportsBlockingRead"/> 设为 <c>true</c>，每次读取以
/// <see cref="CanChannelConfig.ReadWaitTimeMs"/>（默认 3ms）为等待上限；
/// 否则读取无帧时接收泵睡眠 <see cref="CanChannelConfig.ReceiveIdleWaitMs"/>。
/// </remarks>
public abstract class CanChannelBase : ICanChannel
{
    /// <summary>
    /// Replaced by StartAsync once a previous run has completed it. Each read pump keeps the
    /// instance it was started with, so after a restart this field and an old pump can refer to
    /// different channels.
    /// </summary>
    private Channel<CanFrame> _receiveChannel;
    private CancellationTokenSource? _cts;
    private Thread? _readThread;
    /// <summary>
    /// These flags are read and written by the lifecycle methods and by both pump threads without a
    /// common lock, hence volatile.
    /// </summary>
    private volatile bool _readRunning;
    private volatile bool _isRunning;
    private volatile bool _closed;
    /// <summary>
    /// Set once a run or StopAsync has taken _receiveChannel, whose writer is then completed when
    /// the run ends or at once. Read and written under the lifecycle lock.
    /// </summary>
    private bool _receiveChannelUsed;

    /// <summary>
    /// Requests wait here until the send thread drains them. _sendPending counts requests admitted
    /// but not yet dequeued, and it is the figure checked against SendQueueCapacity.
    /// </summary>
    private readonly ConcurrentQueue<SendRequest> _sendQueue = new();
    /// <summary>
    /// Released once per queued request and once on stop. The send thread drains the whole queue
    /// per wake-up, so surplus counts only cause empty passes.
    /// </summary>
    private readonly SemaphoreSlim _sendSignal = new(0, int.MaxValue);
    private readonly object _sendLock = new();
    private Thread? _sendThread;
    private CancellationTokenSource? _sendCts;
    private volatile bool _sendRunning;
    private int _sendPending;

    /// <summary>
    /// Changed with Interlocked from the pump threads and read atomically by the public properties.
    /// </summary>
    private long _receivedFrames;
    private long _droppedFrames;
    private int _sendQueueRejected;

    /// <summary>
    /// Serializes StartAsync and StopAsync. CloseAsync and SendAsync do not take this lock.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);

    /// <summary>
    /// 以通道配置初始化通道，并创建容量受限的接收通道
    /// </summary>
    /// <remarks>
    /// 接收缓冲区容量在入口处校验，必须 ≥ 1。
    /// </remarks>
    protected CanChannelBase(CanChannelConfig config)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        // Checked here, so every receive channel created later, including on restart, has a
        // capacity of at least 1.
        if (config.ReceiveBufferCapacity < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(config.ReceiveBufferCapacity),
                config.ReceiveBufferCapacity,
                "接收缓冲区容量必须 ≥ 1；本库不支持无限接收缓冲（消费者过慢时会导致内存无上限增长），需要更大缓冲请调大该值。");
        }

        _receiveChannel = CreateReceiveChannel(config.ReceiveBufferCapacity);
    }

    /// <summary>
    /// 按指定容量创建一条单生产者 / 多消费者的有界接收通道
    /// </summary>
    private static Channel<CanFrame> CreateReceiveChannel(int capacity)
    {
        // BCL Wait mode makes TryWrite return false on a full channel instead of discarding
        // anything, so Publish applies Config.FullMode itself. Only the read pump writes;
        // consumers, Publish and ClearBufferAsync all read.
        return Channel.CreateBounded<CanFrame>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = true,
        });
    }

    /// <inheritdoc />
    public uint Index => Config.Index;

    /// <summary>
    /// 通道配置
    /// </summary>
    public CanChannelConfig Config { get; }

    /// <inheritdoc />
    public bool IsRunning => _isRunning;


    /// <inheritdoc />
    public long ReceivedFrames => Interlocked.Read(ref _receivedFrames);

    /// <inheritdoc />
    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);

    /// <inheritdoc />
    public long PendingSendCount => Volatile.Read(ref _sendPending);

    /// <inheritdoc />
    /// <remarks>
    /// 通道关闭（<see cref="CloseAsync"/> 之后，典型场景为设备断开）后为 <c>true</c>。
    /// 关闭后通道不可再次启动。
    /// </remarks>
    public bool IsClosed => _closed;

    /// <summary>
    /// 被拒绝的发送次数（发送队列 <see cref="CanChannelConfig.SendQueueCapacity"/> 已满而被拒绝的 <see cref="SendAsync"/> 调用次数）
    /// </summary>
    public long SendQueueRejectedCount => Volatile.Read(ref _sendQueueRejected);

    /// <inheritdoc />
    /// <remarks>
    /// 以"终态"方式关闭本通道（典型场景：设备已断开 / USB 拔出）：
    /// <list type="bullet">
    /// <item><description>置 <see cref="IsClosed"/> 为 <c>true</c>，之后 <see cref="StartAsync"/> 直接抛出；
    /// 这是一个 <b>不可恢复</b> 的终态，避免对已断开的 USB 句柄反复操作；</description></item>
    /// <item><description>与 <see cref="StopAsync"/> 一同终止泵线程并完成 <see cref="ReadAllAsync"/>
    /// 的枚举器（以便消费者的 await foreach 能自然退出）；</description></item>
    /// <item><description><see cref="OnClosed"/> 为派生类的统一钩子，默认空实现。</description></item>
    /// </list>
    /// 设置 <c>_closed = true</c> 的操作在 <c>_lifecycleLock</c> 之外进行，以便一个挂起的
    /// <see cref="StartAsync"/>（<see cref="StopAsync"/> 只有在它获得该锁后才会启动）能观察到该状态。
    /// </remarks>
    public virtual async ValueTask CloseAsync()
    {
        // This also makes SendAsync reject new frames at once, even while StopAsync is still
        // waiting for the lock.
        _closed = true;
        await StopAsync().ConfigureAwait(false);
        // Runs only after StopAsync has stopped both pumps or stopped waiting for them.
        OnClosed();
    }

    /// <summary>
    /// 通道关闭钩子（由 <see cref="CloseAsync"/> 调用）
    /// </summary>
    /// <remarks>
    /// 派生类应假定实现可能会被重复调用 —— 与 <see cref="StopAsync"/> 的约定一致。
    /// </remarks>
    protected virtual void OnClosed()
    {
    }

    /// <summary>
    /// 读取所有接收到的帧（<see cref="ICanChannel.ReadAllAsync"/> 的实现委托）
    /// </summary>
    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken = default) =>
        _receiveChannel.Reader.ReadAllAsync(cancellationToken);

    #region 生命周期 / 接收泵（基类通用实现）

    /// <inheritdoc />
    /// <remarks>
    /// 这是通道的主生命周期状态转换，<b>受生命周期锁保护</b>，以使
    /// <see cref="StartAsync"/> / <see cref="StopAsync"/> 在并发调用时串行执行；
    /// 通道已在运行时直接返回。
    /// </remarks>
    public virtual async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_closed)
            {
                throw new CanChannelException(Index, "已关闭（设备已断开），无法再次启动。");
            }

            // A second start does nothing. The running pump keeps its original token and settings.
            if (_isRunning)
            {
                return;
            }

            // 先创建 CTS 并链接调用方的令牌，然后再清空硬件缓冲区，
            // 以便调用方的取消操作也能打断这一初始化过程。
            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                if (Config.AutoClearHardwareBuffer)
                {
                    await ClearHardwareBufferAsync(cts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                // If the clear fails or is cancelled, no field has been changed yet, so the
                // channel stays stopped.
                cts.Dispose();
                throw;
            }

            // A run ended by a fatal read error leaves its source here, as StopAsync was not called.
            _cts?.Dispose();
            _cts = cts;
            _readRunning = true;

            // 若写入侧已完成（上一次运行结束或 StopAsync），则切换到全新的通道。
            if (_receiveChannelUsed)
            {
                // StopAsync or the end of a run completes the writer, even with frames left unread,
                // and a completed channel accepts no more writes, so a restart needs a new one.
                // Consumers of the old channel read what it holds and must call ReadAllAsync again.
                // The first start keeps the channel made by the constructor.
                _receiveChannel = CreateReceiveChannel(Config.ReceiveBufferCapacity);
            }

            _receiveChannelUsed = true;

            // Captured in locals so the thread uses this run's channel and token even if the
            // fields change later.
            Channel<CanFrame> receiveChannel = _receiveChannel;
            // This token is linked to the caller's, so cancelling the token passed to StartAsync
            // later also ends the read pump.
            CancellationToken readToken = cts.Token;

            // 为接收泵创建一个专属线程（IsBackground = true，不阻塞进程退出）。
            _readThread = new Thread(() => ReadLoop(receiveChannel, readToken))
            {
                IsBackground = true,
                Name = $"CanLink-Rx-{GetType().Name}-{Index}",
                Priority = Config.ReceiveThreadPriority,
            };
            // Set before the thread starts, so a pump that fails at once leaves IsRunning false.
            _isRunning = true;
            _readThread.Start();
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <inheritdoc />
    public virtual async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping ignores cancellation, so once called it always runs to the end. Its token
        // parameter is not used.
        await _lifecycleLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Cleared first so the pump's loop condition fails even before it observes the
            // cancellation.
            _isRunning = false;
            _readRunning = false;

            // 取消令牌以通知接收泵线程退出，并等待其结束。
            try
            {
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            Thread? thread = _readThread;
            if (thread is not null && thread.IsAlive)
            {
                try
                {
                    // Waits at most 5 s. A ReadFrames call that ignores the token can hold up the
                    // stop until then.
                    thread.Join(TimeSpan.FromSeconds(5));
                }
                catch
                {
                }
            }

            _readThread = null;

            _cts?.Dispose();
            _cts = null;

            // Stopping also stops the send worker, so a plain stop cancels queued sends, not only
            // CloseAsync.
            StopSendWorker();

            // Completing the writer lets await foreach over ReadAllAsync end after the frames
            // already buffered have been read. If the pump already completed the channel, possibly
            // with its fatal exception, this call has no effect.
            _receiveChannel.Writer.TryComplete();
            _receiveChannelUsed = true;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    #endregion

    #region 发送泵（基类通用实现）

    /// <inheritdoc />
    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured only before queueing. Once queued, a frame is either sent or
        // cancelled by a stop, whatever happens to the token.
        if (cancellationToken.IsCancellationRequested)
        {
            return ValueTask.FromCanceled(cancellationToken);
        }

        if (_closed)
        {
            return ValueTask.FromException(new CanSendException(Index, "已关闭（设备已断开）"));
        }

        // 发送队列容量限制：先占用一个槽位，超限则回退计数器并拒绝
        int pending = Interlocked.Increment(ref _sendPending);
        // The slot is reserved first and checked afterwards, so concurrent callers cannot exceed
        // the limit even without a lock. With capacity 2 and two requests queued, a third call
        // sees 3, puts the count back to 2 and is rejected. A capacity of zero or less disables
        // the check.
        if (Config.SendQueueCapacity > 0 && pending > Config.SendQueueCapacity)
        {
            Interlocked.Decrement(ref _sendPending);
            Interlocked.Increment(ref _sendQueueRejected);
            return ValueTask.FromException(new CanSendException(
                Config.Index,
                $"发送队列已满（容量 {Config.SendQueueCapacity}）"));
        }

        // Continuations run asynchronously so awaiting callers do not run on the send thread and
        // stall the next batch.
        TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _sendQueue.Enqueue(new SendRequest(frame, tcs));

        // The send worker starts on the first send and does not depend on StartAsync. The request
        // is queued before the signal, so the woken worker finds it.
        EnsureSendWorkerStarted();
        _sendSignal.Release();

        return new ValueTask(tcs.Task);
    }

    /// <inheritdoc />
    public async ValueTask ClearBufferAsync(CancellationToken cancellationToken = default)
    {
        // 丢弃所有缓存（已接收未读取的）帧
        while (_receiveChannel.Reader.TryRead(out _))
        {
        }

        // Frames discarded above are not counted in DroppedFrames.
        await ClearHardwareBufferAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public abstract ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default);

    /// <summary>
    /// 每次从底层读取的最大帧数（<see cref="CanChannelConfig.ReceiveBatchSize"/> 钳为至少 1）
    /// </summary>
    protected int ReceiveBatchSize => Config.ReceiveBatchSize <= 0 ? 1 : Config.ReceiveBatchSize;

    /// <summary>
    /// 每次从派生类原生发送的最大帧数（<see cref="CanChannelConfig.SendBatchSize"/> 钳为至少 1）
    /// </summary>
    protected int SendBatchSize => Config.SendBatchSize <= 0 ? 1 : Config.SendBatchSize;

    /// <summary>
    /// 派生类底层数据接口的阻塞读取等待时间（<see cref="CanChannelConfig.ReadWaitTimeMs"/> 钳为 &gt;= 0）
    /// </summary>
    protected int ReadWaitTimeMs => Config.ReadWaitTimeMs <= 0 ? 0 : Config.ReadWaitTimeMs;

    /// <summary>
    /// 标记派生类的底层数据接口是否支持阻塞（互斥等待）调用
    /// </summary>
    /// <remarks>
    /// <para>
    /// 为 <c>true</c> 且 <see cref="ReadWaitTimeMs"/> &gt; 0 时，接收泵每轮只调用一次
    /// <see cref="ReadFrames(Span{CanFrame}, CancellationToken)"/>，由底层读取自行等待；
    /// 读到 <c>0</c> 帧时立即进入下一轮，不再额外睡眠。
    /// </para>
    /// <para>
    /// 为 <c>false</c> 时，接收泵反复读取直到填满批次或读到 0 帧，
    /// 无帧时睡眠 <see cref="CanChannelConfig.ReceiveIdleWaitMs"/>。
    /// </para>
    /// </remarks>
    protected virtual bool SupportsBlockingRead => false;

    /// <summary>
    /// 从底层数据接口原生读取 CAN 帧到共享的 <paramref name="buffer"/> 中
    /// </summary>
    /// <remarks>
    /// 接收泵一次最多读取 <c>buffer.Length</c> 帧。
    /// 当 <see cref="SupportsBlockingRead"/> 为 <c>true</c> 时，实现应最多等待 <see cref="ReadWaitTimeMs"/>，
    /// 读到帧即返回，超时无帧时返回 0。
    /// 抛出 <see cref="CanChannelException"/> 会结束接收泵，并以该异常完成接收通道。
    /// </remarks>
    /// <param name="buffer">接收 CAN 帧的缓冲区（由接收泵复用）</param>
    /// <param name="cancellationToken">用于中止操作的取消令牌</param>
    /// <returns>实际读取的帧数（无帧待读取时为 <c>0</c>）</returns>
    protected abstract int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken);

    /// <summary>
    /// 将一帧 CAN 帧原生发送到总线
    /// </summary>
    protected abstract ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken);

    /// <summary>
    /// 从底层数据接口原生批量发送 CAN 帧
    /// </summary>
    /// <remarks>
    /// 发送泵每次最多传入 <see cref="CanChannelConfig.SendBatchSize"/> 帧。默认实现逐帧调用
    /// <see cref="SendFrameAsync"/>；派生类可重写它，使用原生批量发送接口以减少原生调用次数。
    /// </remarks>
    protected virtual async ValueTask SendFramesAsync(ReadOnlyMemory<CanFrame> frames, CancellationToken cancellationToken)
    {
        // Frames go out one at a time, in order. The first failure ends the batch, and the frames
        // after it are not sent.
        for (int i = 0; i < frames.Length; i++)
        {
            await SendFrameAsync(frames.Span[i], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 清空设备的硬件接收缓冲区（派生类负责）
    /// </summary>
    protected abstract ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken);

    /// <summary>
    /// 接收泵读取出错时调用的钩子（默认空实现）
    /// </summary>
    protected virtual void OnReadError(Exception exception)
    {
    }

    /// <summary>
    /// 发送泵发送出错时调用的钩子
    /// </summary>
    protected virtual void OnSendError(Exception exception)
    {
    }

    /// <summary>
    /// Runs on the dedicated read thread until it is stopped, cancelled or hits a
    /// CanChannelException. It always completes the given channel on exit.
    /// </summary>
    private void ReadLoop(Channel<CanFrame> channel, CancellationToken cancellationToken)
    {
        // 每次泵都复用 CanChannelConfig.ReceiveBatchSize 个元素的缓冲区。
        var batch = new CanFrame[ReceiveBatchSize];
        // 仅当支持阻塞读取且等待时间大于 0 时使用阻塞读取。
        bool useBlockingRead = SupportsBlockingRead && ReadWaitTimeMs > 0;
        // Read once per run. A value of 0 or less means no sleep, so idle non-blocking reads and
        // repeated errors loop without pause.
        int receiveIdleWaitMs = Config.ReceiveIdleWaitMs;

        Exception? fatalException = null;
        try
        {
            while (_readRunning && !cancellationToken.IsCancellationRequested)
            {
                int readCount;
                try
                {
                    if (useBlockingRead)
                    {
                        // 一次读取交给底层等待；读到的帧数钳在 [0, batch.Length]。
                        readCount = ReadFrames(batch, cancellationToken);
                        // Counts outside 0..batch.Length are clamped: a driver returning 300 for a
                        // 256-frame buffer publishes 256 frames.
                        if (readCount > batch.Length)
                        {
                            readCount = batch.Length;
                        }

                        if (readCount < 0)
                        {
                            readCount = 0;
                        }
                    }
                    else
                    {
                        // 非阻塞回退方案：先填满批次，以摊薄 ReadFrames 的开销。
                        readCount = 0;
                        while (readCount < batch.Length)
                        {
                            // Each call gets only the unfilled tail of the buffer. A return of 0
                            // or less ends the batch.
                            int n = ReadFrames(batch.AsSpan(readCount), cancellationToken);
                            if (n <= 0)
                            {
                                break;
                            }

                            readCount += n;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the pump without an error, so the channel completes
                    // normally.
                    return;
                }
                catch (CanChannelException ex)
                {
                    // A CanChannelException is fatal: the pump stops, and ReadAllAsync consumers
                    // receive the exception when the channel completes.
                    fatalException = ex;
                    OnReadError(ex);

                    return;
                }
                catch (Exception ex)
                {
                    // Any other exception is reported and the read is retried, so the pump keeps
                    // running.
                    OnReadError(ex);

                    // 后退一个短间隔，以避免持续报错时让 CPU 空转。
                    if (receiveIdleWaitMs > 0)
                    {
                        Thread.Sleep(receiveIdleWaitMs);
                    }

                    continue;
                }

                if (readCount <= 0)
                {
                    // 暂无数据。非阻塞读取时退避 ReceiveIdleWaitMs；
                    // 阻塞读取已由底层等待，直接进入下一轮。
                    if (!useBlockingRead && receiveIdleWaitMs > 0)
                    {
                        Thread.Sleep(receiveIdleWaitMs);
                    }

                    continue;
                }

                int delivered = 0;
                for (int i = 0; i < readCount; i++)
                {
                    // ReceivedFrames counts only frames that Publish stored. A frame later evicted
                    // under DropOldest is counted both as received and as dropped.
                    if (Publish(channel, batch[i], cancellationToken))
                    {
                        delivered++;
                    }
                }

                if (delivered > 0)
                {
                    Interlocked.Add(ref _receivedFrames, delivered);
                }
            }
        }
        finally
        {
            // 仅标记本次运行的通道（若后续的 StartAsync 已切换到新通道，则保持原样）。
            if (ReferenceEquals(_receiveChannel, channel))
            {
                // An old pump that outlived StopAsync's join must not mark a newer run as stopped.
                // After a fatal error this leaves IsRunning false, so StartAsync can start again.
                _isRunning = false;
            }

            // 转达致命错误，以便异常传播。
            channel.Writer.TryComplete(fatalException);
        }
    }

    /// <summary>
    /// 将一帧发布到接收通道，按 <see cref="CanChannelConfig.FullMode"/> 处理缓冲区满；
    /// 成功写入返回 <c>true</c>，被丢弃返回 <c>false</c>
    /// </summary>
    private bool Publish(Channel<CanFrame> channel, CanFrame frame, CancellationToken cancellationToken)
    {
        if (channel.Writer.TryWrite(frame))
        {
            return true;
        }

        // DropOldest evicts one buffered frame, counts it as dropped and retries. With a full
        // channel of 1000 frames, the oldest goes, DroppedFrames grows by 1 and the new frame is
        // stored.
        if (Config.FullMode == BufferFullMode.DropOldest)
        {
            if (channel.Reader.TryRead(out _))
            {
                Interlocked.Increment(ref _droppedFrames);
            }

            if (channel.Writer.TryWrite(frame))
            {
                return true;
            }
        }

        // Wait blocks the pump thread until a consumer frees a slot. A stop cancels the wait.
        if (Config.FullMode == BufferFullMode.Wait)
        {
            try
            {
                channel.Writer.WriteAsync(frame, cancellationToken).AsTask().GetAwaiter().GetResult();
                return true;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // DropNewest, a failed DropOldest retry or a Wait ended by a stop discards the new frame
        // and counts it as dropped.
        Interlocked.Increment(ref _droppedFrames);

        return false;
    }

    private void EnsureSendWorkerStarted()
    {
        // The volatile check skips the lock on every send once the worker runs. The second check
        // under the lock stops two threads from starting two workers.
        if (_sendRunning)
        {
            return;
        }

        lock (_sendLock)
        {
            if (_sendRunning)
            {
                return;
            }

            // The worker has its own token source, not linked to the read pump's, so only
            // StopSendWorker ends it.
            _sendCts = new CancellationTokenSource();
            _sendRunning = true;
            CancellationToken token = _sendCts.Token;

            _sendThread = new Thread(() => SendLoop(token))
            {
                IsBackground = true,
                Name = $"CanLink-Tx-{GetType().Name}-{Index}",
                Priority = ThreadPriority.Normal,
            };
            _sendThread.Start();
        }
    }

    /// <summary>
    /// Stops and joins the send thread, then cancels whatever is still queued.
    /// </summary>
    private void StopSendWorker()
    {
        Thread? thread;

        // 先保存 CTS 和线程引用，再重置其标志，以便 Join 使用捕获的线程。
        CancellationTokenSource? cts;
        bool wasRunning;
        // Fields are swapped out under the lock and the thread is joined outside it, so SendAsync
        // callers are not blocked during the join, and a later send can start a new worker.
        lock (_sendLock)
        {
            wasRunning = _sendRunning;
            _sendRunning = false;
            cts = _sendCts;
            thread = _sendThread;
            _sendCts = null;
            _sendThread = null;
        }

        if (wasRunning)
        {
            try
            {
                cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            // The extra release wakes a worker that may be between waits, so it sees that
            // _sendRunning is false.
            _sendSignal.Release();
        }

        if (thread is not null && thread.IsAlive)
        {
            try
            {
                thread.Join(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }
        }

        cts?.Dispose();

        // 取消所有尚未完成的挂起发送，并释放其占用的发送队列槽位。
        while (_sendQueue.TryDequeue(out SendRequest leftover))
        {
            // Each cancelled request gives back its queue slot.
            Interlocked.Decrement(ref _sendPending);
            leftover.Completion.TrySetCanceled();
        }
    }

    /// <summary>
    /// Runs on the dedicated send thread and sends one batch at a time, in queue order.
    /// </summary>
    private void SendLoop(CancellationToken token)
    {
        // 为本线程固定一组可复用的批次（仅由本线程使用）。每一轮会出队
        // 最多 SendBatchSize 个挂起请求并原生发送；逐请求的 Completion 仍会被
        // 触发，因此 SendAsync 的语义保持不变（等待即代表已写入底层数据接口）。
        int batchCap = SendBatchSize;
        SendRequest[] drained = new SendRequest[batchCap];
        CanFrame[] frames = new CanFrame[batchCap];

        while (_sendRunning)
        {
            try
            {
                _sendSignal.Wait(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            // 严格按从发送队列出队的 FIFO 顺序，批量发送挂起的帧，直到队列为空。
            while (_sendRunning)
            {
                int count = 0;
                // The pending count drops when a request is dequeued, so PendingSendCount does not
                // include the batch being sent.
                while (count < drained.Length && _sendQueue.TryDequeue(out SendRequest request))
                {
                    Interlocked.Decrement(ref _sendPending);
                    drained[count++] = request;
                }

                // When the queue is empty, the worker goes back to waiting. Surplus semaphore
                // counts from earlier requests end here.
                if (count == 0)
                {
                    break;
                }

                for (int i = 0; i < count; i++)
                {
                    frames[i] = drained[i].Frame;
                }

                try
                {
                    // CancellationToken.None means a stop does not abort a batch already handed to
                    // the driver. Blocking on the result is acceptable on this dedicated thread.
                    SendFramesAsync(new ReadOnlyMemory<CanFrame>(frames, 0, count), CancellationToken.None)
                        .AsTask().GetAwaiter().GetResult();

                    for (int i = 0; i < count; i++)
                    {
                        drained[i].Completion.TrySetResult();
                    }
                }
                catch (Exception ex)
                {
                    // The whole batch fails together. Every request in it gets the same exception,
                    // even if some of its frames were already written.
                    for (int i = 0; i < count; i++)
                    {
                        drained[i].Completion.TrySetException(ex);
                    }

                    OnSendError(ex);
                }
            }
        }
    }

    /// <summary>
    /// Pairs a frame with the completion its SendAsync caller awaits.
    /// </summary>
    private readonly struct SendRequest
    {
        public SendRequest(CanFrame frame, TaskCompletionSource completion)
        {
            Frame = frame;
            Completion = completion;
        }

        public CanFrame Frame { get; }

        public TaskCompletionSource Completion { get; }
    }

    #endregion
}
