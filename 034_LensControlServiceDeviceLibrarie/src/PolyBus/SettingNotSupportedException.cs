using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.PolyBus;

/// <summary>
/// Carries the device and setting names alongside the message so callers can report which setting a
/// device rejected.
/// </summary>
public class SettingNotSupportedException : InvalidOperationException
{
    public string DeviceId { get; }
    public string SettingName { get; }
}
