/*
 * Names the device by type and path and the setting by name, with an optional plain value and an
 * optional list of compound values; both flags default to false.
 */
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A setting change to be written to a device.
/// </summary>
public record DeviceSettingRequestData
{
    public DeviceType DeviceType { get; init; }
    public string Path { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public object? SettingValue { get; init; }
    public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; init; }
    public bool AutoMode { get; init; }
    public bool SkipVerification { get; init; }
}
