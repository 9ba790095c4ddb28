/*
 * Fetches this config's setting from the device via SubSettingHelper, passing "Manage All" along
 * with SettingName. Only reading is overridden, so writes and change notifications behave as
 * SettingConfigBase defines them.
 */
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

internal class AnsweringCallSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AnsweringCallSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The lambda forwards each name the helper supplies to deviceOperations for this device's
        // primary connection bus id.
        return await SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Manage All",
            SettingName,
            async (name) => await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name));
    }
}
