namespace CanLink.Core;

/// <summary>
/// 通用 CAN 设备接口（USB、TCP 及其他设备的公共抽象）
/// </summary>
/// <remarks>
/// 提供设备生命周期（<see cref="ConnectAsync"/> / <see cref="DisconnectAsync"/>）、
/// 设备信息查询（<see cref="GetDeviceInfoAsync"/>）、支持的波特率查询（<see cref="GetSupportedBaudRates"/>）
/// 以及本设备管理的通道列表（<see cref="Channels"/>）。
/// 设备实例应以 <see cref="IAsyncDisposable.DisposeAsync"/> 结束。
/// </remarks>
public interface ICanDevice : IAsyncDisposable
{
    /// <summary>
    /// 设备名称（如 "USBCAN II"）
    /// </summary>
    string DeviceName { get; }

    /// <summary>
    /// 设备序列号（也可通过 <see cref="GetDeviceInfoAsync"/> 获取）
    /// </summary>
    string SerialNumber { get; }

    /// <summary>
    /// 是否已连接
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 本设备管理的通道
    /// </summary>
    IReadOnlyList<ICanChannel> Channels { get; }

    /// <summary>
    /// 连接设备
    /// </summary>
    ValueTask ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 断开连接
    /// </summary>
    ValueTask DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取设备信息
    /// </summary>
    ValueTask<CanDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取设备支持的波特率列表
    /// </summary>
    IReadOnlyList<CanBaudRate> GetSupportedBaudRates();
}
