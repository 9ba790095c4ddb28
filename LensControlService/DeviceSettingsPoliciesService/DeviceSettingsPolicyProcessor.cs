/*
 * Turns a policy JSON string from the cloud into request events on the bus. The constructor loads
 * a two-level translation map from DataModel/DeviceSetting.json, and AddOrUpdateDevice keeps the
 * lens-ID-to-device-ID map. Process parses the policy, publishes telemetry configuration when a
 * management section exists, and flattens each policy section into name/value pairs. It then
 * publishes one DeviceSettingUpdateRequested per known device and setting, with values translated
 * through the map and then fixed per-setting rules. The MTR section goes out as name/value
 * requests without device IDs, followed by a delayed settings-list request.
 */
namespace LensControlService.DeviceSettingsPoliciesService;

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using CloudConnectivity.LensMessaging.DataModel;
using CloudConnectivity.LensMessaging.DataModel.Incoming;
using DeviceSettingsPolicies.DataModel;
using Events;
using Interfaces.Database;
using Microsoft.Extensions.Logging;
using Utilities;

/// <summary>
/// Processes device settings policies. Uses a settings mapping to map the incoming policy to the corresponding device setting and send a setting update request.
/// </summary>
public class DeviceSettingsPolicyProcessor
{
    private readonly ILogger<DeviceSettingsPolicyProcessor> logger;
    private readonly ISubscription subscription;
    /// <summary>
    /// Keyed by lens device ID. The caller's casing is stored as given, and lookups ignore case.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Wait before requesting the MTR settings list: 10000 ms, that is 10 seconds.
    /// </summary>
    private readonly int delayTimeinMs = 10000;

    private readonly IKeyValueDatabase keyDatabase;
    /// <summary>
    /// Outer key is a setting name, inner key an incoming value, inner value the translated value;
    /// null if the file's JSON is the literal null.
    /// </summary>
    private ConcurrentDictionary<string, ConcurrentDictionary<string, string>>? DeviceSettingsMap { get; set; }
    public DeviceSettingsPolicyProcessor(ILogger<DeviceSettingsPolicyProcessor> logger, ISubscription subscription, LensControlService.Utilities.Wrappers.IFileSystem fileSystem)
    {
        this.logger = logger;
        this.subscription = subscription;
        // Resolved against the application's base directory, not the working directory, so the
        // file has to sit in a DataModel folder beside the binaries.
        string mapFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataModel", "DeviceSetting.json");
        string mapContent = fileSystem.ReadAllText(mapFile);
        this.DeviceSettingsMap = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(mapContent);
        this.LogMapperValues();
    }

    private void LogMapperValues()
    {
        // Building the dump walks the whole map, so it is skipped unless trace logging is on.
        if (!this.logger.IsEnabled(LogLevel.Trace) || this.DeviceSettingsMap == null)
        {
            return;
        }

        StringBuilder logMapper = new ();
        // Select appends as a side effect and Count forces the enumeration, so the text is built
        // only because Count runs. Settings with a null or empty inner map are neither written nor
        // counted; for example, three settings with one empty give a count of 2.
        int count = this.DeviceSettingsMap
            .Where(setting => setting.Value != null && !setting.Value.IsEmpty)
            .Select(setting =>
            {
                logMapper.AppendLine($"Mapping values for setting: \"{setting.Key}\"");
                setting.Value.ToList().ForEach(
                    option =>
                    {
                        logMapper.AppendLine($"Key: \"{option.Key}\", Value: \"{option.Value}\"");
                    });
                logMapper.AppendLine();
                return setting;
            }).Count();

        if (logMapper.Length > 0)
        {
            logMapper.AppendLine($"End of mapping values, total settings mapped: {count}");
            this.logger.LogTrace("{LogMapper}", logMapper.ToString());
        }
    }

    public void AddOrUpdateDevice(string lensDeviceId, string deviceId)
    {
        // Overwrites any earlier entry, so a later event for the same lens ID, in any casing,
        // redirects its future setting requests to the new device ID.
        this.lensDeviceIdToDeviceIdMapping[lensDeviceId] = deviceId;
    }

    public void Process(string policyData)
    {
        if (this.logger.IsEnabled(LogLevel.Trace))
        {
            this.logger.LogTrace("Received PolicyData from cloud: {PolicyData}", policyData);
        }

        // A malformed string throws here and the exception leaves Process uncaught; the literal
        // JSON null yields null and ends processing quietly.
        C10Policy? policy = JsonSerializer.Deserialize<C10Policy>(policyData, LensControlService.Utilities.DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);

        if (policy == null)
        {
            return;
        }

        // A missing Input, Com or Valnenex level ends processing without publishing anything.
        ValnenexSchema? valnenexProperties = policy.Input?.Com?.Valnenex;
        if (valnenexProperties == null)
        {
            return;
        }

        // Process Telemetry and Monitoring configurations
        if (valnenexProperties.ManagementSchema != null)
        {
            // Telemetry and Monitoring configurations found, process them
            this.ProcessTelemetrySettings(policy.GetDeviceIds(), valnenexProperties.ManagementSchema);
        }

        // Process all other policies
        List<object?> policies = new List<object?>
        {
            valnenexProperties.VideoPolicyUpdates,
            valnenexProperties.VideoPolicyUpdates?.ValnenexPerimeter,
            valnenexProperties.AudioPolicyUpdates,
            valnenexProperties.CustomPolicyUpdates,
            valnenexProperties.GeneralSettingsPolicyUpdate,
            valnenexProperties.DiagnosticsPolicyUpdate,
            valnenexProperties.CallControlUpdates,
            valnenexProperties.WirelessSettingsUpdate,
        };

        List<string> deviceIds = policy.GetDeviceIds();
        // Null sections are skipped. VideoPolicyUpdates and its ValnenexPerimeter are listed
        // separately because the helper maps only string-valued properties, so the nested object
        // is not reached through its parent.
        foreach (object? updates in policies)
        {
            if (updates != null)
            {
                // Because updates is typed object, T is object here, so SettingsHelper's attribute
                // lookup on typeof(T) finds nothing and keys stay raw property names; renaming
                // happens later through SchemaSettingProperties.
                this.ProcessPolicyUpdate(deviceIds, updates);
            }
        }

        if (valnenexProperties.MtrUpdate != null)
        {
            // Only the Hpcc part is used, and no device IDs are passed because these settings are
            // not tied to lens devices.
            this.ProcessMtrPolicyUpdate(valnenexProperties.MtrUpdate.Hpcc);
        }
    }

    /// <summary>
    /// Get settings value from a map.
    /// </summary>
    /// <param name="settingName">setting to look for</param>
    /// <param name="value">value of the setting</param>
    /// <returns>if found, returns the corresponding setting; otherwise, empty string</returns>
    public string GetSettingValue(string settingName, string value)
    {
        // Both levels must match, or an empty string is returned. The dictionaries come from the
        // JSON deserializer with the default comparer, so lookups are case-sensitive.
        if (this.DeviceSettingsMap != null && this.DeviceSettingsMap.TryGetValue(settingName, out ConcurrentDictionary<string, string>? settingMap))
        {
            if (settingMap.TryGetValue(value, out string? outputValue))
            {
                return outputValue;
            }
        }

        return string.Empty;
    }

    private static IEnumerable<T> SchemaSettingProperties<T>(string settingName)
        where T : Attribute
    {
        // The setting name is looked up as a property on each type in this order, yielding one
        // attribute or null per declaring type; callers take the first non-empty one, so an
        // earlier type wins.
        Type[] schemaTypes =
        {
            typeof(CallControlUpdate),
            typeof(VideoPolicyUpdates),
            typeof(AudioPolicyUpdates),
            typeof(CustomPolicyUpdates),
            typeof(GeneralUpdateSchema),
            typeof(WirelessSettingsSchema),
            typeof(ValnenexPerimeterUpdate),
        };

        // Find the first attribute of the specified setting name
        return schemaTypes.Where(type => type.GetProperty(settingName) != null)
            .Select(type => type.GetProperty(settingName)!.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault());
    }

    /// <summary>
    /// Sets the autoModeValue of a setting and returns if it has. Checks if the provided setting has a linked auto-mode setting.
    /// Also, if auto-mode is enabled, then the setting is not required to get value and setting would be automatically set.
    /// </summary>
    /// <param name="settingName">Name of the setting to check for linked auto-mode setting</param>
    /// <param name="settingsList">A mapped list (Key: PropertyName; Value: Value from Management Service) that will be used to validate if a setting has a corresponding auto-mode setting.</param>
    /// <returns>True, if setting has auto-mode and False, if it doesn't</returns>
    private bool HasLinkedAutoModeValue(string settingName, Dictionary<string, string> settingsList, out bool autoModeValue)
    {
        // Assigned first so the out value is false on every early return.
        autoModeValue = false;
        // The AutoModeSetting attribute on a setting's property names the sibling property that
        // holds its auto-mode flag.
        string? autoModeSetting = SchemaSettingProperties<AutoModeSettingAttribute>(settingName)
            .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.AutoModeSetting))?.AutoModeSetting;

        // No link, a linked property absent from this same map, or a blank linked value all mean
        // no auto-mode.
        if (string.IsNullOrEmpty(autoModeSetting) || !settingsList.TryGetValue(autoModeSetting, out string? autoModeSettingValue) || string.IsNullOrWhiteSpace(autoModeSettingValue))
        {
            return false;
        }

        // mapping is successful and value is found
        autoModeValue = string.Equals(autoModeSettingValue.ToLower(), "true");
        // True means only that a linked value exists; the flag is true only for a case-insensitive
        // "true". Example: "True" sets it true, while "yes" returns true with the flag false.
        return true;
    }

    /// <summary>
    /// A map entry wins over every rule below, blank input gives null, and only then do the
    /// per-setting fallbacks apply.
    /// </summary>
    private object? GetClockworkSupportedValue(string settingName, string value)
    {
        // get mapped setting
        string mappedValue = this.GetSettingValue(settingName, value);

        // value is mapped
        if (!string.IsNullOrEmpty(mappedValue))
        {
            return mappedValue;
        }

        // check if empty
        if (string.IsNullOrWhiteSpace(settingName) || string.IsNullOrWhiteSpace(value))
        {
            // A null value is still published, so a blank setting sent for auto-mode reaches the
            // device with no value.
            return null;
        }

        // not mapped
        switch (settingName)
        {
            case "Camera Movement":
                // Only the first option, matched case-insensitively, is kept and returned in its
                // canonical casing; any other text, including unknown values, selects the second
                // option.
                if (value.Equals(CameraMovementOptions.CameraMovemementOptionsInClockwork[0], StringComparison.OrdinalIgnoreCase))
                {
                    return CameraMovementOptions.CameraMovemementOptionsInClockwork[0];
                }
                else
                {
                    return CameraMovementOptions.CameraMovemementOptionsInClockwork[1];
                }

            case "Tracking Speed":
                // Normal maps to Medium; anything that is neither Slow nor Normal becomes Fast.
                if (value.Equals(TrackingSpeedOptions.Slow, StringComparison.OrdinalIgnoreCase))
                {
                    return LensControlService.Utilities.CameraTrackingSpeed.Slow.ToString();
                }
                else if (value.Equals(TrackingSpeedOptions.Normal, StringComparison.OrdinalIgnoreCase))
                {
                    return LensControlService.Utilities.CameraTrackingSpeed.Medium.ToString();
                }

                return LensControlService.Utilities.CameraTrackingSpeed.Fast.ToString();

            case "Camera Tracking Mode":
                return LensControlService.Utilities.CameraTrackingMode.GetTrackingModeForLibrary(value.ToLower());

            case "Maximum Zoom":
                return value;

            case "Frame Size":
                // Tight and Medium map by name; any other value falls back to Wide.
                if (value.Equals(FrameSizeOptions.Tight, StringComparison.OrdinalIgnoreCase))
                {
                    return LensControlService.Utilities.FrameSize.Tight.ToString();
                }
                else if (value.Equals(FrameSizeOptions.Medium, StringComparison.OrdinalIgnoreCase))
                {
                    return LensControlService.Utilities.FrameSize.Medium.ToString();
                }

                return LensControlService.Utilities.FrameSize.Wide.ToString();

            case "Anti-flicker (50Hz / 60Hz) solution":
                // Only the exact string "1" selects 50 Hz; every other value, including "0" and
                // "50", selects 60 Hz.
                if (value == "1")
                {
                    return AntiFlickerOptions.AF50Hz;
                }
                else
                {
                    return AntiFlickerOptions.AF60Hz;
                }

            case "Backlight Compensation":
                // The result type depends on the input: "TRUE" gives true, "false" gives false,
                // "1" gives 1, and any other value gives 0.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else if (value.Equals("1"))
                {
                    return 1;
                }
                else
                {
                    return 0;
                }

            case "Enable Participant Counting":
                return value;
            default:
                return value;
        }
    }

    /// <summary>
    /// Publishes one global configuration request and then one per lens ID; these use lens IDs
    /// directly, so they go out even for devices not in the mapping.
    /// </summary>
    private void ProcessTelemetrySettings(List<string> lensDeviceIds, ManagementSchema management)
    {
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("Processing telemetry settings for {DeviceCount} devices", lensDeviceIds.Count);
        }

        var reportsEnabled = management.ReportsEnabled;
        var reportsServer = management.ReportsServer;

        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug(
                "Configuring telemetry: Enabled={Enabled}, Server={Server}",
                reportsEnabled,
                reportsServer ?? "default");
        }

        this.subscription.Publish(new TelemetryConfigurationRequested
        {
            Enabled = reportsEnabled,
            ServerUrl = reportsServer
        });

        // Publish event for each device of the telemetry configuration
        foreach (var lensDeviceId in lensDeviceIds)
        {
            // ReportsEnabled is set from reportsEnabled == true, while the global request carries
            // reportsEnabled as it is.
            this.subscription.Publish(new TelemetryZooEntityUpdateRequested
            {
                DeviceId = lensDeviceId,
                ReportsEnabled = reportsEnabled == true,
                ReportsServer = reportsServer
            });
        }
    }

    private void ProcessMtrPolicyUpdate<T>(T policy)
    {
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("Processing MtrSchema settings policy for MTR application");
        }

        // T is the static type of Hpcc here, so the helper can rename properties by their
        // SettingName attribute.
        SettingsHelper<T> policySettings = new SettingsHelper<T>(policy);
        Dictionary<string, string> propertiesMap = policySettings.GetPropertiesMap();

        this.PublishSetMtrSettingsEvents(propertiesMap);
        this.PublishFetchMtrSettingsListRequest();
    }

    private void PublishFetchMtrSettingsListRequest()
    {
        // Wait before sending request to MTR so it has the time to apply the settings, before requesting the updated list of settings
        Task.Run(async () =>
        {
            // Runs on the thread pool without being awaited, so Process returns at once; each MTR
            // update schedules its own request, so two updates close together produce two list
            // requests.
            await Task.Delay(this.delayTimeinMs);
            this.subscription.Publish(new MtrSettingsRequested());
        });
    }

    private void PublishSetMtrSettingsEvents(Dictionary<string, string> mtrSettingsList)
    {
        foreach (var item in mtrSettingsList)
        {
            // Blank names or values are never sent to MTR.
            if (string.IsNullOrWhiteSpace(item.Value) || string.IsNullOrWhiteSpace(item.Key))
            {
                continue;
            }

            var mtrEventSetting = new MtrSettingUpdateRequested()
            {
                Name = item.Key,
                Value = item.Value,
            };
            this.subscription.Publish(mtrEventSetting);
        }
    }

    private void ProcessPolicyUpdate<T>(List<string> lensDeviceIds, T policy)
    {
        // Process normal policy updates
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            string deviceIds = string.Join(", ", lensDeviceIds);
            this.logger.LogDebug("Processing {PolicyType} settings policy for [{LensDeviceIds}]", typeof(T).Name, deviceIds);
        }

        SettingsHelper<T> policySettings = new SettingsHelper<T>(policy);
        Dictionary<string, string> propertiesMap = policySettings.GetPropertiesMap();

        // An all-blank map is only logged; publishing still goes ahead, and blank entries are
        // filtered per setting below.
        if (propertiesMap == null || propertiesMap.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
        {
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogDebug("No values were found for {PolicyType} settings policy", typeof(T).Name);
            }
        }

        this.PublishSetSettingsEvents(lensDeviceIds, propertiesMap!);
    }

    private void PublishSetSettingsEvents(List<string> lensDeviceIds, Dictionary<string, string> settingsList)
    {
        try
        {
            // Lens IDs without a mapped device ID are skipped, so a policy that arrives before the
            // device is attached, updated or enumerated is not applied to it.
            foreach (string lensDeviceId in lensDeviceIds)
            {
                var deviceId = string.Empty;
                // The mapping ignores case, so an ID stored with any casing is matched.
                if (this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId, out deviceId))
                {
                    foreach (KeyValuePair<string, string> setting in settingsList)
                    {
                        // A blank value is still sent when a linked auto-mode value exists, so a
                        // policy can switch a setting to automatic without giving it a value.
                        if (!this.HasLinkedAutoModeValue(setting.Key, settingsList, out bool autoModeValue) && string.IsNullOrWhiteSpace(setting.Value))
                        {
                            continue;
                        }

                        var settingName = setting.Key;

                        var attributeName = SchemaSettingProperties<SettingNameAttribute>(setting.Key).FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.Name))?.Name;

                        // Properties carrying this marker name are not published on their own;
                        // their values reach devices only as the AutoMode flag of a setting that
                        // links to them.
                        if (string.Equals(attributeName, "__AutoModeSetting__"))
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(attributeName))
                        {
                            // The display name replaces the property name and is then used as the
                            // map key, the switch label and the published SettingName.
                            settingName = attributeName;
                        }

                        object? value = this.GetClockworkSupportedValue(settingName, setting.Value);
                        if (this.logger.IsEnabled(LogLevel.Debug))
                        {
                            this.logger.LogDebug("Requesting {SettingName} setting update to {SettingValue} (auto: {autoMode}) for device {DeviceId}", settingName, value, autoModeValue, deviceId);
                        }

                        this.subscription.Publish(new DeviceSettingUpdateRequested() { DeviceId = deviceId, SettingName = settingName, SettingValue = value, AutoMode = autoModeValue });

                        // A Restore Defaults setting also requests a device reset after its update
                        // request.
                        if (settingName == "Restore Defaults")
                        {
                            this.subscription.Publish(new DeviceResetRequested() { DeviceId = deviceId });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure ends the whole loop, so devices and settings after the failing one receive
            // nothing from this policy section.
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(ex, "Error while requesting setting update");
            }
        }
    }
}
