namespace CanLink.Core;

/// <summary>
/// CAN 帧数据
/// </summary>
/// <remarks>
/// 表示一条 CAN 数据帧，支持标准 CAN、扩展 CAN 以及 CAN FD。
/// 经典 CAN 帧负载上限为 8 字节，FD 帧负载上限为 64 字节。
///
/// <para><b>内存模型：</b><see cref="Data"/> 类型为 <see cref="ReadOnlyMemory{T}"/>。</para>
/// </remarks>
/// <example>
/// <code>
/// // 构造一个标准 CAN 数据帧
/// uint canId = 0x123;
/// byte[] payload = { 0x01, 0x02 };
/// CanFrame frame = CanFrame.Create(canId, payload);
/// await channel.SendAsync(frame);
/// </code>
/// </example>
public readonly record struct CanFrame : IEquatable<CanFrame>
{
    /// <summary>
    /// CAN 帧 ID（11 位标准帧或 29 位扩展帧）。
    /// </summary>
    public uint Id { get; init; }

    /// <summary>帧数据（0–64 字节）。通过 <see cref="ReadOnlyMemory{T}"/> 持有。</summary>
    public ReadOnlyMemory<byte> Data { get; init; }

    /// <summary>是否为扩展帧（29 位 ID）</summary>
    public bool IsExtended { get; init; }

    /// <summary>是否为远程帧</summary>
    public bool IsRemote { get; init; }

    /// <summary>是否为 CAN FD 帧</summary>
    public bool IsCanFd { get; init; }

    /// <summary>帧的时间戳</summary>
    /// <remarks>
    /// 通过构造函数创建时取构造时刻的本地时间。
    /// </remarks>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>帧数据长度（字节）</summary>
    public byte DataLength => (byte)Data.Length;

    /// <summary>
    /// 构造 <see cref="CanFrame"/> 的便捷入口
    /// </summary>
    public CanFrame(uint id, ReadOnlyMemory<byte> data, bool isExtended = false, bool isRemote = false, bool isCanFd = false)
    {
        // Record equality compares Data as a ReadOnlyMemory, that is by the buffer it refers to,
        // its offset and its length, not by byte content. It also compares Timestamp, so frames
        // built at different moments differ.
        Id = id;
        Data = data;
        IsExtended = isExtended;
        IsRemote = isRemote;
        IsCanFd = isCanFd;
        // Only this constructor sets a timestamp. Frames built with an object initializer keep
        // default(DateTimeOffset).
        Timestamp = DateTimeOffset.Now;
    }

    /// <summary>
    /// 快速构建标准 CAN 帧（数据长度必须在 0..8）
    /// </summary>
    public static CanFrame Create(uint id, byte[] data, bool isExtended = false)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Only the length is checked. Id is not checked against the 11- or 29-bit range.
        if (data.Length > 8)
        {
            throw new ArgumentException("标准 CAN 数据长度不能超过 8 字节", nameof(data));
        }

        // The array is wrapped, not copied, so changing it later changes this frame's payload.
        return new CanFrame(id, data, isExtended);
    }

    /// <summary>
    /// 快速构建 CAN FD 帧（数据长度必须在 0..64）
    /// </summary>
    public static CanFrame CreateCanFd(uint id, byte[] data, bool isExtended = false)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > 64)
        {
            throw new ArgumentException("CAN FD 数据长度不能超过 64 字节", nameof(data));
        }

        return new CanFrame(id, data, isExtended, isCanFd: true);
    }

    /// <summary>
    /// 构建一个远程帧（RTR），数据长度即请求的字节数
    /// </summary>
    public static CanFrame CreateRemote(uint id, byte dataLength, bool isExtended = false)
    {
        if (dataLength > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(dataLength), dataLength,
                "远程帧的数据长度不能超过 8 字节（标准 CAN）");
        }

        // The payload is zero-filled and only its length matters, so DataLength reports the
        // requested count, for example 8 for dataLength 8.
        return new CanFrame(id, new byte[dataLength], isExtended, isRemote: true);
    }

    /// <summary>
    /// 以十六进制字符串形式返回帧数据
    /// </summary>
    public string DataToHexString() => Data.IsEmpty
        ? string.Empty
        : Convert.ToHexString(Data.Span);

    public override string ToString()
    {
        // X3 pads standard IDs to three hex digits and X8 pads extended IDs to eight. For example,
        // 0x1 prints as "0x001" or "0x00000001".
        string idText = IsExtended ? $"0x{Id:X8}" : $"0x{Id:X3}";
        // FD takes precedence over RTR. For example, Create(0x123, {1, 2}) prints "[DATA] ID=0x123
        // Len=2 Data=0102".
        string frameType = IsCanFd ? "FD" : (IsRemote ? "RTR" : "DATA");

        return $"[{frameType}] ID={idText} Len={DataLength} Data={DataToHexString()}";
    }
}
