using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Devices with both the standard anti-startle setting ("Anti Startle") and the microphone one
/// ("Anti-Startle") show them to clients as one combined setting.
/// </summary>
internal abstract class AntiStartleSettingsConfigBase : SettingConfigBase
{
    /// <summary>
    /// Name of the combined setting.
    /// </summary>
    public const string CombinedAntiStartleSettingName = "Anti-Startle Combined";

    protected AntiStartleSettingsConfigBase(string settingName)
        : base(settingName)
    {
    }

    /// <summary>
    /// Values of the combined setting and the values of the two real settings they stand for. The
    /// microphone setting is on only together with the standard one.
    /// </summary>
    protected static Dictionary<string, (bool Standard, bool Microphone)> AntiStartleCombinedToRealSettingMap { get; } = new()
    {
        { "Off", (false, false) },
        { "Standard", (true, false) },
        { "Enhanced", (true, true) }
    };

    /// <summary>
    /// Builds the combined setting from the two real ones; a missing one counts as off. Null when
    /// neither is given or their values have no combined value.
    /// </summary>
    protected Setting? CreateCombinedAntiStartleSetting(Setting? standardSetting, Setting? microphoneSetting)
    {
        if (standardSetting is null && microphoneSetting is null)
        {
            return null;
        }

        var realSettingsValues = (IsOn(standardSetting), IsOn(microphoneSetting));
        var combinedValue = AntiStartleCombinedToRealSettingMap.FirstOrDefault(x => x.Value == realSettingsValues).Key;
        if (combinedValue is null)
        {
            return null;
        }

        var referenceSetting = standardSetting ?? microphoneSetting!;
        return new Setting
        {
            Name = CombinedAntiStartleSettingName,
            Value = combinedValue,
            ValueEnum = combinedValue,
            AutoMode = referenceSetting.AutoMode,
            Meta = new BusListSettingsMetadata
            {
                Type = "enum",
                PossibleValues = AntiStartleCombinedToRealSettingMap.Keys.ToList(),
                Enabled = (standardSetting?.Meta?.Enabled ?? true) && (microphoneSetting?.Meta?.Enabled ?? true),
                Visible = (standardSetting?.Meta?.Visible ?? true) && (microphoneSetting?.Meta?.Visible ?? true)
            }
        };
    }

    private static bool IsOn(Setting? setting)
    {
        if (setting is null)
        {
            return false;
        }

        return setting.ValueBool ?? (bool.TryParse(setting.Value?.ToString(), out var value) && value);
    }
}
