namespace CanLink.Core.Exceptions;

/// <summary>
/// 未找到 CAN 设备异常
/// </summary>
/// <example>
/// <code>
/// try
/// {
///     await device.ConnectAsync();
/// }
/// catch (CanDeviceNotFoundException ex)
/// {
///     Console.WriteLine(ex.Message);
/// }
/// </code>
/// </example>
public sealed class CanDeviceNotFoundException : CanLinkException
{
    /// <summary>
    /// 构造一个附带设备名称的“未找到设备”异常
    /// </summary>
    public CanDeviceNotFoundException(string deviceName)
        : base($"未找到 CAN 设备: {deviceName}")
    {
    }

    /// <summary>
    /// 构造一个附带设备索引的“未找到设备”异常
    /// </summary>
    public CanDeviceNotFoundException(string deviceName, uint deviceIndex)
        : base($"未找到 CAN 设备: {deviceName}，索引: {deviceIndex}")
    {
    }
}
