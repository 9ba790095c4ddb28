using System.Collections.Concurrent;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// A camera setting that clients see under another name on cameras that also have the dependent
/// setting: there the camera's <see cref="OriginalCameraSettingName"/> is shown as
/// <see cref="RenamedSettingName"/>. Other cameras keep their setting,
/// <see cref="DefaultCameraSettingName"/>, under its own name.
/// </summary>
internal abstract class DependentCameraSettingConfigBase : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    protected DependentCameraSettingConfigBase(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <summary>
    /// Per device id and config setting name, the name clients see and the camera's setting behind
    /// it. Both names are the same where nothing is renamed. Entries are dropped when the device
    /// detaches.
    /// </summary>
    public static ConcurrentDictionary<(string DeviceId, string SettingName), (string SettingName, string CameraSettingName)> DeviceIdSettingNamesMapsCache { get; } = new();

    /// <summary>
    /// Gets or sets the name clients see where the camera setting is renamed.
    /// </summary>
    protected string RenamedSettingName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the camera's own name of the setting where it is not renamed.
    /// </summary>
    protected string DefaultCameraSettingName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the setting whose presence on the camera decides the renaming.
    /// </summary>
    protected string DependentSettingName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the camera's name of the setting that is shown as <see cref="RenamedSettingName"/>.
    /// </summary>
    protected string OriginalCameraSettingName { get; set; } = string.Empty;

    /// <summary>
    /// Gets the name clients see for this config's setting on the device and the camera setting
    /// behind it, from the cache or else from the device's settings metadata.
    /// </summary>
    public async Task<(string SettingName, string CameraSettingName)> GetSettingNamesMapAsync(IAttachedDevice device, CancellationToken cancellationToken)
    {
        if (DeviceIdSettingNamesMapsCache.TryGetValue((device.DeviceId, SettingName), out var settingNamesMap))
        {
            return settingNamesMap;
        }

        var settings = await deviceOperations.GetSettingsAsync(device.PrimaryConnectionBusDeviceId, false, cancellationToken);
        return StoreSettingNamesMap(device, settings);
    }

    /// <summary>
    /// Replaces the camera setting in the list with a copy under the renamed name, unless the list
    /// already has a setting of that name.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        var (settingName, cameraSettingName) = StoreSettingNamesMap(device, existingSettings);
        if (settingName == cameraSettingName || existingSettings.Any(s => s.Name == settingName))
        {
            return;
        }

        var cameraSetting = existingSettings.FirstOrDefault(s => s.Name == cameraSettingName);
        if (cameraSetting is not null)
        {
            existingSettings.Remove(cameraSetting);
            existingSettings.Add(cameraSetting with { Name = settingName });
        }
    }

    /// <summary>
    /// Reads the camera setting and returns it under the renamed name; null where nothing is
    /// renamed.
    /// </summary>
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var (settingName, cameraSettingName) = await GetSettingNamesMapAsync(device, CancellationToken.None);
        if (settingName == cameraSettingName)
        {
            return null;
        }

        var cameraSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, cameraSettingName, CancellationToken.None);
        return cameraSetting with { Name = settingName };
    }

    /// <summary>
    /// Reports a change of the camera setting under the renamed name.
    /// </summary>
    public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        if (DeviceIdSettingNamesMapsCache.TryGetValue((device.DeviceId, SettingName), out var settingNamesMap)
            && settingNamesMap.CameraSettingName == changedSetting.Name)
        {
            return changedSetting with { Name = settingNamesMap.SettingName };
        }

        return changedSetting;
    }

    /// <summary>
    /// Whether the camera setting is renamed, given whether the camera has the dependent setting.
    /// </summary>
    protected virtual bool IsRenamed(bool cameraHasDependentSetting)
    {
        return cameraHasDependentSetting;
    }

    private (string SettingName, string CameraSettingName) StoreSettingNamesMap(IAttachedDevice device, IEnumerable<Setting> settings)
    {
        var settingNamesMap = (DefaultCameraSettingName, DefaultCameraSettingName);
        if (IsRenamed(settings.Any(s => s.Name == DependentSettingName))
            && settings.Any(s => s.Name == OriginalCameraSettingName))
        {
            settingNamesMap = (RenamedSettingName, OriginalCameraSettingName);
        }

        DeviceIdSettingNamesMapsCache[(device.DeviceId, SettingName)] = settingNamesMap;
        return settingNamesMap;
    }
}
