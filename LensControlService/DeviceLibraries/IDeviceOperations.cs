/*
 * Declares the per-device calls of the device library: reading properties and settings, changing a
 * setting, rebooting, resetting, moving a device into and out of firmware update, and making it
 * the primary call-control device.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// What can be read from and done to one device through the device library.
/// </summary>
public interface IDeviceOperations
{
    /// <summary>
    /// The synchronous methods take a device path, while the setting methods take a device id.
    /// </summary>
    string GetProperty(string path, DeviceProperty property);

    Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken = default);

    Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);

    Task SetSettingAsync(DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken);

    void Reboot(string path);

    void Reset(string path);

    void PrepareForDfu(string path);

    void ReleaseFromDfu(string path);

    Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken);
}
