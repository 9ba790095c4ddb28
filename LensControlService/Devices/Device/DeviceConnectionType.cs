namespace LensControlService.Devices.Device;

/// <summary>
/// The keys under which a device's connections are kept.
/// </summary>
public static class DeviceConnectionType
{
    public const string USB = "USB";
    public const string Bluetooth = "Bluetooth";
    public const string IP = "IP";
    public const string Auth = "Auth";
}
