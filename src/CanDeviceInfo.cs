namespace CanLink.Core;

/// <summary>
/// CAN 设备信息
/// </summary>
/// <example>
/// <code>
/// CanDeviceInfo info = await device.GetDeviceInfoAsync();
/// Console.WriteLine($"设备: {info.DeviceName}, 通道数: {info.ChannelCount}");
/// Console.WriteLine($"序列号: {info.SerialNumber}, 固件版本: {info.FirmwareVersion}");
/// </code>
/// </example>
public sealed class CanDeviceInfo
{
    /// <summary>
    /// 设备名称
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>设备序列号</summary>
    public string? SerialNumber { get; init; }

    /// <summary>固件版本</summary>
    public string? FirmwareVersion { get; init; }

    /// <summary>硬件版本</summary>
    public string? HardwareVersion { get; init; }

    /// <summary>CAN 通道数量</summary>
    public uint ChannelCount { get; init; }
}
