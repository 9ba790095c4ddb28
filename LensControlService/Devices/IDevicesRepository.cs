using System.Collections.Immutable;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices;

/// <summary>
/// Devices repository.
/// </summary>
public interface IDevicesRepository : IDisposable
{
    /// <summary>
    /// Event occurs when attached devices have been enumerated.
    /// </summary>
    event Action<IEnumerable<IAttachedDevice>> DevicesEnumerated;

    /// <summary>
    /// Event occurs when device has been attached.
    /// </summary>
    event Action<IAttachedDevice> DeviceAttached;

    /// <summary>
    /// Event occurs when attached device has been removed.
    /// </summary>
    event Action<IAttachedDevice> DeviceDetached;

    /// <summary>
    /// Event occurs when device has been updated.
    /// </summary>
    event Action<IAttachedDevice> DeviceUpdated;

    /// <summary>
    /// Event occurs when historical device was removed from repository.
    /// </summary>
    event Action<IDevice> HistoricalDeviceRemoved;

    /// <summary>
    /// Event raised when device setting changed.
    /// </summary>
    event Action<IAttachedDevice, Setting> DeviceSettingChanged;

    /// <summary>
    /// Gets all historical devices in the repo.
    /// </summary>
    /// <returns>Historical devices.</returns>
    IEnumerable<IDevice> GetHistoricalDevices();

    /// <summary>
    /// Gets all attached devices.
    /// </summary>
    /// <returns>Attached devices.</returns>
    IEnumerable<IAttachedDevice> GetAttachedDevices();

    /// <summary>
    /// Gets attached device details by device id.
    /// </summary>
    /// <param name="deviceId">Id of the device.</param>
    /// <returns>Attached device, null if does not exist.</returns>
    IAttachedDevice? GetAttachedDevice(string deviceId);

    /// <summary>
    /// Gets all devices properties.
    /// </summary>
    /// <param name="gracefulShutdownToken">Graceful shutdown token.</param>
    /// <returns>All devices properties.</returns>
    Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken);

    /// <summary>
    /// Removes all historical devices.
    /// </summary>
    void RemoveHistoricalDevices();

    /// <summary>
    /// Removes a historical device by id.
    /// </summary>
    /// <param name="deviceId">Device to remove.</param>
    /// <returns>True if a device has been removed, false otherwise.</returns>
    bool RemoveHistoricalDevice(string deviceId);

    /// <summary>
    /// Finalizes device detach.
    /// </summary>
    /// <param name="device">Detached device.</param>
    void FinalizeDetachDevice(IAttachedDevice device);
}
