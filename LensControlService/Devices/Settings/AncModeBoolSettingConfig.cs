/*
 * Exposes "ANC Mode" as a boolean view, using "Standard" and "Off" as the two enum values it maps
 * between. Reads convert the device's enum setting with TryConvertingToBoolVersion. Writes convert
 * the boolean request back to the enum, send it, and for a true value also update the ANC
 * transparency state.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

internal class AncModeBoolSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeBoolSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode");

        return TryConvertingToBoolVersion(setting, device, true, "Standard", "Off");
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        bool boolValue;
        // A null result means the request could not be mapped back to the enum, and SetAsync then
        // returns false without writing anything.
        var newData = ConvertSettingBackFromBoolToEnumVersion(data, "Standard", "Off");

        if (newData != null)
        {
            await deviceOperations.SetSettingAsync(newData, cancellationToken);

            // The transparency state is touched only when the request value's string form parses
            // as true, for example "True". A value of false, or one that does not parse, writes
            // ANC Mode alone and still returns true.
            if (data.SettingValue != null
                && bool.TryParse(data.SettingValue.ToString(), out boolValue) 
                && boolValue)
            {
                await TrySettingAncTransparencyStateSetting(data, cancellationToken);
            }

            return true;
        }

        return false;
    }

}
