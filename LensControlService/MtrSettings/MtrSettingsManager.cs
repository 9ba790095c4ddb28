/*
 * Exposes a fixed set of named settings through two lookup tables, one of getters and one of
 * setters, both filled once in the constructor. A read runs the getter, then stamps the result
 * with its name and a read-only flag based on whether a setter exists. A write runs the setter,
 * which parses the raw value and writes it through the repository. Only camera control is
 * writable; the installed version and user display name are read-only. Unknown names throw
 * ArgumentException on both paths.
 */
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace LensControlService.MtrSettings
{
    public class MtrSettingsManager : ISettingsManager
    {
        private readonly IMtrSettingsRepository repository;
        private readonly ILogger<MtrSettingsManager> logger;

        private readonly ConcurrentDictionary<string, Func<Setting>> mtrGetSettings = new ConcurrentDictionary<string, Func<Setting>>();
        private readonly ConcurrentDictionary<string, Func<object, bool>> mtrSetSettings = new ConcurrentDictionary<string, Func<object, bool>>();

        public MtrSettingsManager(ILogger<MtrSettingsManager> logger,
                                   IMtrSettingsRepository repository)
        {
            this.logger = logger;
            this.repository = repository;

            // Initialize values here
            RegisterMtrSetting(MtrSettingsConstants.SettingCameraControl, GetCameraControlEnabled, HandleCameraControlSetting);
            RegisterMtrSetting(MtrSettingsConstants.SettingHPCCInstalledVersion, GetHpccInstalledVersion, null);
            RegisterMtrSetting(MtrSettingsConstants.SettingMTRUserDisplayName, GetMTRUserDisplayName, null);
        }

        /// <summary>
        /// TryAdd keeps the first registration for a name, so registering the same name twice
        /// quietly keeps the original functions. A null setter leaves the setting read-only.
        /// </summary>
        private void RegisterMtrSetting(string settingName, Func<Setting> mtrGetSettingFn, Func<object, bool>? mtrSetSettingFn)
        {
            if (mtrGetSettingFn != null)
            {
                mtrGetSettings.TryAdd(settingName, mtrGetSettingFn);
            }
            if (mtrSetSettingFn != null)
            {
                mtrSetSettings.TryAdd(settingName, mtrSetSettingFn);
            }
        }

        /// <summary>
        /// The value goes straight to the registered setter, which does its own parsing, and the
        /// setter's boolean result is returned unchanged.
        /// </summary>
        public bool ProcessMtrSettingsRequest(string settingName, object? value)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("ProcessMtrSettingsRequest() {settingName}", settingName);
            }

            if (mtrSetSettings.TryGetValue(settingName, out var setting))
            {
                return setting.Invoke(value);
            }
            else
            {
                throw new ArgumentException($"ProcessSettingsRequest(): Setting {settingName} not supported");
            }
        }

        public Setting GetMtrSetting(string settingName)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("GetMtrSetting() {setting}", settingName);
            }

            if (mtrGetSettings.TryGetValue(settingName, out var setting))
            {
                return FormatSetting(setting.Invoke(), settingName);
            }

            throw new ArgumentException($"GetMtrSetting(): Setting ${settingName} not supported");
        }

        /// <summary>
        /// For example, the installed-version setting has no setter, so its Meta comes back with
        /// ReadOnly true, while camera control comes back with ReadOnly false. The with copies
        /// leave the getter's value fields untouched.
        /// </summary>
        private Setting FormatSetting(Setting baseSetting, string settingName)
        {
            return baseSetting with
            {
                Name = settingName,
                Meta = baseSetting.Meta with { ReadOnly = !mtrSetSettings.ContainsKey(settingName) }
            };
        }

        #region Bool Setting

        private static Setting BoolSetting(bool valueBool)
        {
            // The typed field and the untyped Value both carry the flag, and the metadata lists
            // the two accepted spellings.
            return new Setting
            {
                Meta = new BusListSettingsMetadata() { Type = "bool", PossibleValues = ["true", "false"] },
                ValueBool = valueBool,
                Value = valueBool
            };
        }
        #endregion

        #region String Setting

        private static Setting StringSetting(string? valueString)
        {
            return new Setting
            {
                Meta = new BusListSettingsMetadata() { Type = "string" },
                ValueString = valueString,
                Value = valueString
            };
        }
        #endregion

        #region Mtr Settings

        private Setting GetCameraControlEnabled()
        {
            return BoolSetting(repository.GetCameraControlEnabled());
        }

        private Setting GetHpccInstalledVersion()
        {
            return StringSetting(repository.GetInstalledHPCCVersion());
        }

        private Setting GetMTRUserDisplayName()
        {
            return StringSetting(repository.GetMTRUserDisplayName());
        }

        // Settings Handlers

        private static bool ParseBoolInput(object rawValue)
        {
            // Accepts a bool, or a string that bool.TryParse understands, such as "True" or
            // "false" in any letter case. Null, numbers and other strings throw ArgumentException,
            // which the update handler reports as a failed update.
            if (rawValue is bool boolValue)
            {
                return boolValue;
            }
            else if (rawValue is string strValue && bool.TryParse(strValue, out var convertedValue))
            {
                return convertedValue;
            }
            else
            {
                throw new ArgumentException($"Invalid value for boolean setting {rawValue}");
            }
        }

        private bool HandleCameraControlSetting(object rawValue)
        {
            bool boolValue = ParseBoolInput(rawValue);
            return repository.SetCameraControlEnabled(boolValue);
        }
        #endregion

        /// <summary>
        /// Iterates the getter keys, so every registered setting is read through GetMtrSetting.
        /// ConcurrentDictionary gives no ordering guarantee, so the list order is not fixed.
        /// </summary>
        public IImmutableList<Setting> GetMtrSettings()
        {
            return mtrGetSettings.Keys.Select(GetMtrSetting).ToImmutableList();
        }
    }
}
