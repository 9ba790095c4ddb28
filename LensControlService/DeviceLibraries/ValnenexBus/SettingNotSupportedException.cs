/*
 * Exception for a setting a device does not support, carrying the device id and setting name
 * alongside a message built from both.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus;

public class SettingNotSupportedException : InvalidOperationException
{
    public string DeviceId { get; }
    public string SettingName { get; }

    public SettingNotSupportedException(string deviceId, string settingName)
        : base($"Setting {settingName} is not supported by device {deviceId}")
    {
        DeviceId = deviceId;
        SettingName = settingName;
    }
}
