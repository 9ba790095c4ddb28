using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices;

/// <summary>
/// Device settings provider.
/// </summary>
internal interface ISettingsProvider
{
    /// <summary>
    /// Event raised when a setting has changed.
    /// </summary>
    event Action<Setting> SettingChanged;

    /// <summary>
    /// Gets a setting of a device.
    /// </summary>
    /// <param name="deviceId">Device id.</param>
    /// <param name="settingName">Setting name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Setting.</returns>
    Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);

    /// <summary>
    /// Gets all settings of a device.
    /// </summary>
    /// <param name="deviceId">Device id.</param>
    /// <param name="includeCurrentSettingValues">Whether to include current setting values.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Settings.</returns>
    Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);

    /// <summary>
    /// Sets a setting.
    /// </summary>
    /// <param name="data">Setting request data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Async task.</returns>
    Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken);

    /// <summary>
    /// Handles a changed setting.
    /// </summary>
    /// <param name="changedSetting">Changed setting.</param>
    void OnSettingChanged(Setting changedSetting);

    /// <summary>
    /// Releases resources.
    /// </summary>
    void Dispose();

    /// <summary>
    /// Updates statuses for disabling settings.
    /// </summary>
    /// <param name="statuses">Statuses of disabling settings.</param>
    /// <returns>Async task.</returns>
    Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);
}
