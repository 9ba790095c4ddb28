/*
 * Reports the device's product quick-start URL as a setting taken from its properties, with no
 * read from the device.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class QuickStartUrlSettingConfig : SettingConfigBase
{
    public QuickStartUrlSettingConfig(string settingName) : base(settingName)
    {
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The value comes straight from device.Properties, so no device connection is needed.
        return await Task.FromResult(new Setting
        {
            Name = SettingName,
            Value = device.Properties.ProductQuickStartUrl
        });
    }
    
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // A name-only entry is appended on every call, without checking for an existing one.
        existingSettings.Add(new Setting
        {
            Name = SettingName
        });
    }
}
