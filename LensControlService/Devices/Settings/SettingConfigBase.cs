using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Base of the classes that change how one device setting is read, written, listed or reported
/// when it changes. The settings provider asks the config registered for a setting name first and
/// goes to the device for what the config leaves to it.
/// </summary>
internal abstract class SettingConfigBase : IDisposable
{
    protected SettingConfigBase(string settingName)
    {
        SettingName = settingName;
    }

    /// <summary>
    /// Raised for settings that the config announces on its own, such as child settings whose
    /// state follows a changed parent. The settings provider passes them on as changed settings.
    /// </summary>
    public event Action<Setting>? SettingChanged;

    /// <summary>
    /// Gets the name of the setting that this config handles.
    /// </summary>
    public string SettingName { get; }

    /// <summary>
    /// Gets whether the full settings list takes this setting's value from <see cref="GetAsync"/>
    /// (true) instead of <see cref="Get"/> (false or null).
    /// </summary>
    public virtual bool? UseAsync => null;

    /// <summary>
    /// Gets the setting without waiting on the device. Null leaves the setting as the device
    /// reports it.
    /// </summary>
    public virtual Setting? Get(string deviceId, IAttachedDevice device)
    {
        return null;
    }

    /// <summary>
    /// Gets the setting. Null leaves the read to the device.
    /// </summary>
    public virtual Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        return Task.FromResult(Get(deviceId, device));
    }

    /// <summary>
    /// Sets the setting. True when the config has done the write, false when it refused or failed
    /// it, null when the write is left to the device.
    /// </summary>
    public virtual Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        return Task.FromResult<bool?>(null);
    }

    /// <summary>
    /// Handles a change of the setting reported by the device and returns the setting to report
    /// in its place; null reports nothing.
    /// </summary>
    public virtual Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        return changedSetting;
    }

    /// <summary>
    /// Adds, replaces or removes settings in the device's full settings list.
    /// </summary>
    public virtual void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings)
    {
    }

    /// <summary>
    /// Adds, replaces or removes settings in the device's full settings list, knowing whether the
    /// list holds current values or metadata only.
    /// </summary>
    public virtual void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        UpdateSettingList(deviceId, device, existingSettings);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            SettingChanged = null;
        }
    }

    protected void InvokeSettingChanged(Setting setting)
    {
        SettingChanged?.Invoke(setting);
    }

    /// <summary>
    /// Reads a setting through the device, so other configs apply to it; null when it cannot be
    /// read.
    /// </summary>
    protected Setting? ReadSetting(IAttachedDevice device, string settingName)
    {
        try
        {
            return device.GetSettingAsync(settingName, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Announces the child settings with their enabled state following the changed setting.
    /// Without a predicate a child is disabled only when the changed value parses as false, as in
    /// <see cref="SubSettingHelper"/>; a disabled child gets the Tied status and an enabled one
    /// loses it. Children that cannot be read are skipped.
    /// </summary>
    /// <returns>The changed setting, unchanged.</returns>
    protected Setting? ChangeChildSettingsEnablement(Setting changedSetting, IAttachedDevice device, List<string> childSettingNames, Func<Setting, bool>? isChildSettingEnabled = null)
    {
        bool parentEnabled = IsParentSettingOn(changedSetting);
        AnnounceChildSettings(device, childSettingNames, child =>
        {
            var meta = child.Meta ?? new BusListSettingsMetadata();
            bool enabled = isChildSettingEnabled?.Invoke(child) ?? parentEnabled;
            var statuses = enabled
                ? meta.Statuses.Where(s => s != SettingStatus.Tied).ToList()
                : meta.Statuses.Union([SettingStatus.Tied]).ToList();

            return child with { Meta = meta with { Enabled = enabled, Statuses = statuses } };
        });

        return changedSetting;
    }

    /// <summary>
    /// Announces the child settings shown or hidden with the changed setting. A child is hidden
    /// only when the changed value parses as false. Children that cannot be read are skipped.
    /// </summary>
    /// <returns>The changed setting, unchanged.</returns>
    protected Setting? ChangeChildSettingsVisibility(Setting changedSetting, IAttachedDevice device, List<string> childSettingNames)
    {
        bool visible = IsParentSettingOn(changedSetting);
        AnnounceChildSettings(device, childSettingNames, child =>
            child with { Meta = (child.Meta ?? new BusListSettingsMetadata()) with { Visible = visible } });

        return changedSetting;
    }

    private static bool IsParentSettingOn(Setting parentSetting)
    {
        return !bool.TryParse(parentSetting.Value?.ToString(), out var value) || value;
    }

    /// <summary>
    /// Children are read and announced in order before the call returns, so a later cascade over
    /// the same children wins.
    /// </summary>
    private void AnnounceChildSettings(IAttachedDevice device, List<string> childSettingNames, Func<Setting, Setting> changeChild)
    {
        foreach (var childSettingName in childSettingNames)
        {
            var child = ReadSetting(device, childSettingName);
            if (child is not null)
            {
                InvokeSettingChanged(changeChild(child));
            }
        }
    }
}
