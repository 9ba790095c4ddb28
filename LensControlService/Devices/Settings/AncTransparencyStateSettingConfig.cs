/*
 * Reacts to a change of the ANC transparency state by re-reading "ANC Mode" and "Transparency
 * Mode" from the device. It then raises derived change events for both modes using the new state's
 * enum value. The form of those events depends on how many possible values the two modes report:
 * advanced versions when neither has exactly two, boolean versions otherwise. The changed setting
 * itself is returned unchanged.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

internal class AncTransparencyStateSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncTransparencyStateSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations)
    {
        this.deviceOperations = deviceOperations;
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // Both reads block synchronously because this override is not async.
        var ancOldValue = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode").GetAwaiter().GetResult();
        var transparencyOldValue = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode").GetAwaiter().GetResult();

        // For example, ANC Mode with 3 possible values and Transparency Mode with 4 take the
        // advanced branch. If either one reports exactly 2, the boolean branch is taken for both.
        if (ancOldValue.Meta.PossibleValues.Count != 2 && transparencyOldValue.Meta.PossibleValues.Count != 2)
        {
            var convertedAncMode = TrySwitchingToAdvancedMode(ancOldValue, device, changedSetting.ValueEnum, "Anc Mode Active");
            var convertedTransparencyMode = TrySwitchingToAdvancedMode(transparencyOldValue, device, changedSetting.ValueEnum, "Transparency Mode Active");

            // Both derived settings must convert or neither event is raised; here ANC mode is
            // raised before transparency mode.
            if (convertedAncMode != null && convertedTransparencyMode != null)
            {
                InvokeSettingChanged(convertedAncMode);
                InvokeSettingChanged(convertedTransparencyMode);
            }
        }
        else
        {
            var convertedAncModeState = TryConvertingToBoolVersion(ancOldValue, changedSetting.ValueEnum, "Anc Mode Active", true, "Standard", "Off");
            // The transparency conversion uses "Environment" and "Off" as its enum values and
            // passes false where the ANC conversion passes true.
            var convertedTransparencyModeState = TryConvertingToBoolVersion(transparencyOldValue, changedSetting.ValueEnum, "Transparency Mode Active", false, "Environment", "Off");

            if (convertedAncModeState != null && convertedTransparencyModeState != null)
            {
                InvokeSettingChanged(convertedAncModeState);
                InvokeSettingChanged(convertedTransparencyModeState);
            }
        }

        return changedSetting;
    }
}
