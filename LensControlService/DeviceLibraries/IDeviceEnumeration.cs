namespace LensControlService.DeviceLibraries;

/// <summary>
/// Devices found at start, attached and detached. An Attached or Detached handler returns true
/// when it took the device.
/// </summary>
public interface IDeviceEnumeration
{
    event Action<IEnumerable<DeviceNotificationData>> Enumerated;

    event Func<DeviceNotificationData, bool> Attached;

    event Func<DeviceNotificationData, bool> Detached;
}
