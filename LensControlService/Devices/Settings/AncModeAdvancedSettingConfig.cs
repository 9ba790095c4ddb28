/*
 * Presents the device's "ANC Mode" setting in its advanced form under this config's own name.
 * Reads fetch "ANC Mode" and pass it through TrySwitchingToAdvancedMode. Writes are redirected to
 * "ANC Mode" and then followed by the base class's ANC transparency state step.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;
internal class AncModeAdvancedSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeAdvancedSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode");

        return TrySwitchingToAdvancedMode(setting, device);
    }

    public async override Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // The with-expression copies the request with only the name changed, so the value goes to
        // "ANC Mode" as it was sent. The transparency-state step still receives the original data,
        // which carries this config's name.
        var ancModeData = data with
        {
            SettingName = "ANC Mode",
        };

        await deviceOperations.SetSettingAsync(ancModeData, cancellationToken);

        await TrySettingAncTransparencyStateSetting(data, cancellationToken);

        // Returns true once both awaits finish; a failure in either one surfaces as an exception
        // rather than as false.
        return true;
    }

}
