using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// Reads all settings of a device from the device itself.
/// </summary>
public interface IDeviceSettingsMetadataProvider
{
    Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken);
}
