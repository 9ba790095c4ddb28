using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A setting that changed on the device at Path.
/// </summary>
public class SettingChangeEventData
{
    public string Path { get; init; } = string.Empty;
    public Setting Setting { get; init; } = new();
}
