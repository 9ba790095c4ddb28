using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.Devices;

/// <summary>
/// Device(s) database.
/// </summary>
public interface IDevicesDatabase
{
    /// <summary>
    /// Loads from the database.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Historical devices.</returns>
    Task<List<DeviceData>?> LoadHistoricalDevicesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saves devices to database.
    /// </summary>
    /// <param name="deviceProperties">Device props.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, CancellationToken cancellationToken);

    /// <summary>
    /// Saves a device to database.
    /// </summary>
    /// <param name="deviceProperties">Device props.</param>
    /// <param name="deviceId">DeviceId.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Async task.</returns>
    Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, string deviceId, CancellationToken cancellationToken);
}
