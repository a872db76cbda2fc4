namespace CanLink.Core;

/// <summary>
/// CAN 通道配置
/// </summary>
/// <remarks>
/// 描述单个 CAN 通道的物理参数与运行时缓冲策略。
/// 通过对象初始化器配置后传给通道即生效，无需额外的 <c>Initialize</c> 调用。
/// </remarks>
/// <example>
/// <code>
/// var config = new CanChannelConfig
/// {
///     Index = 0,
///     BaudRate = CanBaudRate.Baud1000K,
///     ReceiveBufferCapacity = 2000,   // 扩大接收缓冲（本库不支持无限缓冲）
///     FullMode = BufferFullMode.DropOldest
/// };
/// </code>
/// </example>
public sealed class CanChannelConfig
{
    /// <summary>
    /// 通道索引（从 0 开始）。
    /// </summary>
    public required uint Index { get; init; }

    /// <summary>
    /// 通道的 CAN 波特率，引用 <see cref="CanBaudRate"/> 枚举
    /// </summary>
    public required CanBaudRate BaudRate { get; set; }

    /// <summary>CAN FD 模式下的数据域波特率，未使用时传 0</summary>
    public CanBaudRate FdDataBaudRate { get; init; }

    /// <summary>是否启用 CAN FD 模式</summary>
    public bool IsCanFd { get; init; }

    /// <summary>是否自动启动通道，而无需显式调用 <see cref="ICanChannel.StartAsync"/></summary>
    public bool AutoStart { get; init; } = true;

    /// <summary>
    /// 每个通道 <b>单条接收通道</b> 的容量，默认 1000。
    /// </summary>
    /// <remarks>
    /// 这是 bounded <see cref="System.Threading.Channels.Channel{T}"/> 的容量，以 <b>帧数</b> 为单位，
    /// <b>每条通道独立</b> 持有一条接收通道；必须 ≥ 1，本库不支持无限接收缓冲。
    /// 接收通道被填满后由 <see cref="FullMode"/> 定义后续行为，内存因此保持有界。
    /// </remarks>
    public int ReceiveBufferCapacity { get; init; } = 1000;

    /// <summary>
    /// 接收通道满时的处理策略，默认 <see cref="BufferFullMode.DropOldest"/>
    /// </summary>
    public BufferFullMode FullMode { get; init; } = BufferFullMode.DropOldest;

    /// <summary>
    /// 启动通道时是否自动清空底层硬件缓冲区，默认为 <c>true</c>。
    /// </summary>
    public bool AutoClearHardwareBuffer { get; init; } = true;

    /// <summary>
    /// 每次从底层数据接口取出数据的最大帧数，数据缓冲区大小，默认为 256，最小为 1。
    /// </summary>
    public int ReceiveBatchSize { get; init; } = 256;

    /// <summary>
    /// 底层数据接口阻塞读取的等待时间（ms），默认 3ms。若底层数据接口支持阻塞（互斥等待），需提供此值。最小 0。
    /// </summary>
    /// <remarks>
    /// 派生类需声明 <see cref="CanChannelBase.SupportsBlockingRead"/> 为 <c>true</c>才能自动将此值作为每次读取的底层等待时间。
    /// 可取 0，禁用阻塞读取。
    /// </remarks>
    public int ReadWaitTimeMs { get; init; } = 3;

    /// <summary>
    /// 接收泵的退避睡眠时长（毫秒）。
    /// </summary>
    /// <remarks>
    /// 仅在两种情况下生效：
    /// <list type="bullet">
    /// <item><description>非阻塞读取（未使用阻塞读取）返回 0 帧时，作为每轮读取间隔；</description></item>
    /// <item><description>读取出错（非致命异常）后，作为重试前的等待。</description></item>
    /// </list>
    /// </remarks>
    public int ReceiveIdleWaitMs { get; init; } = 1;

    /// <summary>
    /// 接收泵线程的优先级，默认 <see cref="ThreadPriority.AboveNormal"/>，优于业务工作线程。
    /// </summary>
    public ThreadPriority ReceiveThreadPriority { get; init; } = ThreadPriority.AboveNormal;

    /// <summary>
    /// 通道级发送队列的最大深度（待发帧数），默认 65536；超出后 <see cref="ICanChannel.SendAsync"/> 失败，异常为
    /// <see cref="Exceptions.CanSendException"/>。设为 0 表示不限制。
    /// </summary>
    public int SendQueueCapacity { get; init; } = 65536;

    /// <summary>
    /// 发送泵每次一起发送到底层数据接口的最大帧数，默认 64，最小为 1。
    /// </summary>
    public int SendBatchSize { get; init; } = 64;

    /// <summary>
    /// 校验配置列表内通道索引的唯一性
    /// </summary>
    /// <exception cref="ArgumentException">存在重复索引时抛出</exception>
    public static void ValidateUniqueIndices(CanChannelConfig[] channelConfigs, string paramName)
    {
        // Groups by Index and keeps keys seen more than once. For indices 0, 1, 1, 2, 2, 2 this
        // yields [1, 2]. An empty array passes, and a null array throws from LINQ.
        uint[] duplicates = channelConfigs
            .GroupBy(c => c.Index)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToArray();
        if (duplicates.Length != 0)
        {
            // Each duplicated index appears once in the message, joined by ", ", so 1 and 2 above
            // are listed as "1, 2".
            throw new ArgumentException("通道索引重复: " + string.Join(", ", duplicates), paramName);
        }
    }
}
