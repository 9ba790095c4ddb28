/*
 * Holds an immutable snapshot of how a device is reached: connection type, bus device id, address,
 * library, interface and handler, all taken field by field from a DeviceNotificationData.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal record Connection
{
    public DeviceConnection Type { get; init; }
    public string BusDeviceId { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Library { get; init; } = string.Empty;
    public string Interface { get; init; } = string.Empty;
    public string HandledBy { get; init; } = string.Empty;

    /// <summary>
    /// This is the only constructor, and it assigns every property from data, so the empty-string
    /// initializers are always overwritten by what data holds.
    /// </summary>
    public Connection(DeviceNotificationData data)
    {
        Type = data.Connection;
        BusDeviceId = data.BusDeviceId;
        Address = data.Address;
        Library = data.Library;
        Interface = data.Interface;
        HandledBy = data.HandledBy;
    }
}
