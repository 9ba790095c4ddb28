/*
 * Handles the enum "ANC Mode" setting itself and derives its boolean and advanced views. GetAsync
 * reads the setting under this config's name from the primary connection bus and returns that
 * setting. When a settings list is built, the boolean view is appended if that conversion
 * succeeds, and otherwise the advanced view is tried. On a change, a successful boolean conversion
 * raises a single event. Otherwise "ANC Transparency State" and "Transparency Mode" are read from
 * the device and advanced versions of both modes are raised together.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

internal class AncModeSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);

        TryConvertingToBoolVersion(setting, device, true, "Standard", "Off");

        TrySwitchingToAdvancedMode(setting, device);

        return setting;
    }

    /// <summary>
    /// Appends at most one derived setting to existingSettings in place. It uses only the first
    /// entry whose name equals SettingName, and it adds nothing when there is no such entry or
    /// neither conversion succeeds.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        var ancMode = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        
        if (ancMode != null) 
        {
            var convertedBoolVersion = TryConvertingToBoolVersion(ancMode, device, true, "Standard", "Off");

            if (convertedBoolVersion != null)
            {
                existingSettings.Add(convertedBoolVersion);
            }
            else
            {
                var convertedAdvacedVersion = TrySwitchingToAdvancedMode(ancMode, device);
                if (convertedAdvacedVersion != null)
                {
                    existingSettings.Add(convertedAdvacedVersion);
                }
            }
        }
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        var convertedBoolVersion = TryConvertingToBoolVersion(changedSetting, device, true, "Standard", "Off");

        // When the bool conversion succeeds, only the converted setting is raised. The device is
        // not queried, and the original setting is returned.
        if(convertedBoolVersion != null)
        {
            InvokeSettingChanged(convertedBoolVersion);
            return changedSetting;
        }

        // This is not the bool version of ANC Mode so we switch the Transparency Mode and ANC Mode to the Advanced versions
        var ancTransparencyState = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State").GetAwaiter().GetResult();
        // The transparency state's enum value steers the advanced conversion; if the read returned
        // null, null is passed.
        var convertedAncMode = TrySwitchingToAdvancedMode(changedSetting, device, ancTransparencyState?.ValueEnum);
        // These device reads block synchronously through GetAwaiter().GetResult() because
        // OnSettingChanged is not async, so they run on the thread raising the change.
        var transparencyMode = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode").GetAwaiter().GetResult();
        var convertedTransparencyMode = TrySwitchingToAdvancedMode(transparencyMode, device, ancTransparencyState?.ValueEnum, "Transparency Mode Active");

        // Events are raised only when both conversions succeed, transparency mode first and then
        // ANC mode. If either conversion fails, no event is raised and the setting is still
        // returned.
        if(convertedAncMode != null && convertedTransparencyMode != null)
        {
            InvokeSettingChanged(convertedTransparencyMode);
            InvokeSettingChanged(convertedAncMode);
        }

        return changedSetting;
    }
}
