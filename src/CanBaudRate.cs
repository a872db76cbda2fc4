namespace CanLink.Core;

/// <summary>
/// CAN 总线波特率（枚举值即波特率实际数值，单位 bit/s）
/// </summary>
/// <remarks>
/// 覆盖 USBCAN 硬件早期波特率表（Baud5K … Baud800K）以及更高速率（1M）；
/// 具体设备实际支持的波特率请以 <see cref="ICanDevice.GetSupportedBaudRates"/> 为准。
/// </remarks>
public enum CanBaudRate : uint
{
    /// <summary>
    /// 5 Kbit/s
    /// </summary>
    Baud5K = 5_000,

    /// <summary>
    /// 10 Kbit/s
    /// </summary>
    Baud10K = 10_000,

    /// <summary>
    /// 20 Kbit/s
    /// </summary>
    Baud20K = 20_000,

    /// <summary>
    /// 40 Kbit/s
    /// </summary>
    Baud40K = 40_000,

    /// <summary>
    /// 50 Kbit/s
    /// </summary>
    Baud50K = 50_000,

    /// <summary>
    /// 60 Kbit/s
    /// </summary>
    Baud60K = 60_000,

    /// <summary>
    /// 70 Kbit/s
    /// </summary>
    Baud70K = 70_000,

    /// <summary>
    /// 80 Kbit/s
    /// </summary>
    Baud80K = 80_000,

    /// <summary>
    /// 100 Kbit/s
    /// </summary>
    Baud100K = 100_000,

    /// <summary>
    /// 125 Kbit/s
    /// </summary>
    Baud125K = 125_000,

    /// <summary>
    /// 200 Kbit/s
    /// </summary>
    Baud200K = 200_000,

    /// <summary>
    /// 250 Kbit/s
    /// </summary>
    Baud250K = 250_000,

    /// <summary>
    /// 400 Kbit/s
    /// </summary>
    Baud400K = 400_000,

    /// <summary>
    /// 500 Kbit/s
    /// </summary>
    Baud500K = 500_000,

    /// <summary>
    /// 666 Kbit/s
    /// </summary>
    Baud666K = 666_000,

    /// <summary>
    /// 800 Kbit/s
    /// </summary>
    Baud800K = 800_000,

    /// <summary>
    /// 1 Mbit/s
    /// </summary>
    Baud1000K = 1_000_000,
}
