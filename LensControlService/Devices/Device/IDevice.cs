using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary>
/// Device.
/// </summary>
public interface IDevice
{
    /// <summary>
    /// Gets id of the device.
    /// </summary>
    string DeviceId { get; }

    /// <summary>
    /// Gets device properties.
    /// </summary>
    DeviceData Properties { get; }
}
