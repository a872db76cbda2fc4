namespace CanLink.Core;

/// <summary>
/// CAN 通道接口
/// </summary>
/// <remarks>
/// 设备实例向调用方暴露的通道句柄。一个 <see cref="ICanDevice"/> 持有零个或多个通道，
/// 通过此接口完成帧发送、帧接收以及接收循环控制。
/// </remarks>
/// <example>
/// <code>
/// // 获取通道并发送一帧
/// ICanChannel channel = device.Channels[0];
/// await channel.StartAsync();
/// await channel.SendAsync(new CanFrame { Id = 0x123, Data = new byte[] { 1, 2, 3 } });
/// </code>
/// </example>
public interface ICanChannel
{
    /// <summary>
    /// 通道索引（从 0 开始）。
    /// </summary>
    uint Index { get; }

    /// <summary>
    /// 通道配置
    /// </summary>
    CanChannelConfig Config { get; }

    /// <summary>
    /// 通道是否正在运行
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 通道是否已关闭（典型场景为设备已断开 / USB 拔出）。
    /// </summary>
    /// <remarks>
    /// 一旦如此，<see cref="StartAsync"/> 即失败。
    /// </remarks>
    bool IsClosed { get; }

    /// <summary>
    /// 通道从总线成功接收并发布到其接收通道上的帧数
    /// </summary>
    long ReceivedFrames { get; }

    /// <summary>
    /// 因接收通道达到容量而被丢弃的帧数
    /// </summary>
    long DroppedFrames { get; }

    /// <summary>
    /// 当前待发送队列中的帧数
    /// </summary>
    long PendingSendCount { get; }

    /// <summary>
    /// 读取此通道接收到的所有帧（异步流）
    /// </summary>
    /// <returns>异步帧流</returns>
    IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 启动通道（开始监听）
    /// </summary>
    ValueTask StartAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// 停止通道（停止监听）
    /// </summary>
    ValueTask StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送一帧 CAN 帧。失败时异常为 <see cref="Exceptions.CanSendException"/>。
    /// </summary>
    ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default);

    /// <summary>
    /// 清空本通道的接收缓冲区。
    /// </summary>
    ValueTask ClearBufferAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新本通道的波特率
    /// </summary>
    ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default);
}
