namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// Acoustic event reporting settings sent to a device through the device library.
/// </summary>
public class BusAERSEventSetting
{
    public string DeviceId { get; set; } = string.Empty;
    public AERSEventSetting[] Settings { get; set; } = [];
}

public class AERSEventSetting
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
