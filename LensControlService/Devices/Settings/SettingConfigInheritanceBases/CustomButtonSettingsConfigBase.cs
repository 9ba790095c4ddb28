using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Settings derived from the device's "Custom Button" setting.
/// </summary>
internal abstract class CustomButtonSettingsConfigBase : SettingConfigBase
{
    protected CustomButtonSettingsConfigBase(string settingName)
        : base(settingName)
    {
    }

    /// <summary>
    /// Copies the "Custom Button" setting, value and metadata, under this config's setting name.
    /// </summary>
    protected Setting CreateVirtualSettingForBehaviorOnly(Setting customButtonSetting)
    {
        return customButtonSetting with
        {
            Name = SettingName,
            Meta = customButtonSetting.Meta is null ? null : customButtonSetting.Meta with { }
        };
    }
}
