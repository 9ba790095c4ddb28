using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus.Settings;

/// <summary>
/// Keeps the settings metadata of each device, read once from the device through the provider.
/// </summary>
public interface ISettingsMetadataCache : IDisposable
{
    Task<List<Setting>> GetSettingsMetadataByDeviceIdAsync(string deviceId, bool includeValues,
        IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken);

    Task<bool> ContainsSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);

    void ClearCache(string deviceId);
}
