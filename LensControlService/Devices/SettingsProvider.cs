/*
 * Gives clients one device's settings, with per-setting configs placed in front of the device
 * library. The constructor builds the configs for the device type, indexes them by setting name
 * and subscribes to their announcements and to the device's change events. Reads and writes ask
 * the matching config first and fall back to the library when it returns null. Full lists come
 * from the library and are edited by every config in list order. Before any setting is returned or
 * raised, the current blocking statuses are merged into it. Dependent camera configs are checked
 * before the name index, because on some cameras they answer under a name other than their
 * registered one.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Settings;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices;

/// <summary>
/// Settings of one attached device. A setting that has a config is read, written and reported
/// through it, every other one goes straight to the device library. Every setting handed out
/// carries the statuses that currently block the device's settings.
/// </summary>
internal sealed class SettingsProvider : ISettingsProvider
{
    /// <summary>
    /// Configs are found by exact, case-sensitive match on these names, so they have to equal the
    /// names the device library reports.
    /// </summary>
    private const string AALAcousticIncidentReportSettingName = "AAL Acoustic Incident Report";
    private const string AncModeSettingName = "ANC Mode";
    // The bool and advanced views are named after "ANC Mode" as AncTransparencySettingsConfigBase
    // names them.
    private const string AncModeBoolSettingName = "ANC Mode Bool";
    private const string AncModeAdvancedSettingName = "ANC Mode Advanced";
    private const string AncTransparencyStateSettingName = "ANC Transparency State";
    private const string AntiStartleStandardSettingName = "Anti Startle";
    private const string AntiStartleEnhancedSettingName = "Anti-Startle";
    private const string CustomButtonBehaviorSettingName = "Custom Button Behavior";
    private const string CreateDeviceCertificateSettingName = "Create Cert";
    private const string DeleteDeviceCertificateSettingName = "Delete Cert";
    private const string NoiseExposureSettingName = "Noise Exposure";
    private const string TrackingEnabledSettingName = "Tracking Enabled";

    private readonly ILogger<SettingsProvider> logger;
    private readonly IAttachedDevice device;
    private readonly IDeviceOperations deviceOperations;
    private readonly IDeviceEvents deviceEvents;
    /// <summary>
    /// The order of this list is the order in which configs edit the settings list, so a later
    /// config sees the earlier configs' additions, removals and renames.
    /// </summary>
    private readonly List<SettingConfigBase> settingConfigs;
    /// <summary>
    /// Holds the first config registered for each name, because the constructor uses TryAdd.
    /// </summary>
    private readonly Dictionary<string, SettingConfigBase> settingNameToConfig = new();
    /// <summary>
    /// Checked before the name index in both lookups, since a renamed setting is not found under
    /// the config's own name.
    /// </summary>
    private readonly List<DependentCameraSettingConfigBase> dependentCameraSettingConfigs;
    private readonly LanguageSelectionSettingConfig? languageSelectionSettingConfig;
    /// <summary>
    /// Guards only the swap and the read of the statuses reference; the set itself is treated as
    /// read-only.
    /// </summary>
    private readonly object statusesLock = new();

    /// <summary>
    /// Replaced as a whole on each update, never changed in place.
    /// </summary>
    private HashSet<SettingStatus> statuses = new();
    /// <summary>
    /// Makes a second Dispose a no-op, so handlers are not removed and configs not disposed twice.
    /// </summary>
    private bool disposed;

    public SettingsProvider(
        ILoggerFactory loggerFactory,
        IAttachedDevice device,
        IDeviceOperations deviceOperations,
        IGraphQlQuery graphQlQuery,
        IDeviceEvents deviceEvents,
        ISubscription subscription,
        ICertificatesUtilities certificatesUtilities,
        IServiceProvider serviceProvider,
        DeviceType deviceType)
    {
        logger = loggerFactory.CreateLogger<SettingsProvider>();
        this.device = device;
        this.deviceOperations = deviceOperations;
        this.deviceEvents = deviceEvents;

        // CreateSettingConfigs passes the deviceOperations and device fields to the configs, so
        // those fields have to be assigned first.
        settingConfigs = CreateSettingConfigs(loggerFactory, graphQlQuery, subscription, certificatesUtilities, serviceProvider, deviceType);
        dependentCameraSettingConfigs = settingConfigs.OfType<DependentCameraSettingConfigBase>().ToList();
        languageSelectionSettingConfig = settingConfigs.OfType<LanguageSelectionSettingConfig>().FirstOrDefault();
        foreach (var settingConfig in settingConfigs)
        {
            // A second config with the same name is still subscribed and still edits the list, but
            // name lookups never return it.
            settingNameToConfig.TryAdd(settingConfig.SettingName, settingConfig);
            settingConfig.SettingChanged += OnConfigSettingChanged;
        }

        // Subscribed only after the configs are indexed, so a device change is never routed
        // against a partly filled map.
        deviceEvents.SettingChanged += OnDeviceSettingChanged;
    }

    public event Action<Setting>? SettingChanged;

    /// <summary>
    /// Throws as the device library does when the device cannot give the setting.
    /// </summary>
    public async Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
    {
        Setting? setting = null;
        // On a cache miss this can read the device's settings metadata once for each dependent
        // camera config.
        var settingConfig = await FindSettingConfigAsync(settingName, cancellationToken);
        if (settingConfig is not null)
        {
            setting = await settingConfig.GetAsync(deviceId, device);
        }

        // A config that returns null, or no config at all, leaves the read to the library, which
        // throws when it cannot give the setting.
        setting ??= await deviceOperations.GetSettingAsync(deviceId, settingName, cancellationToken);

        return ApplyStatuses(setting);
    }

    /// <summary>
    /// The device's list, changed by every config in turn. With values, a listed setting that has
    /// a config takes the config's value where it gives one.
    /// </summary>
    public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
    {
        // The configs edit a new list rather than the collection the library returned; the Setting
        // entries are the same objects, and the configs replace them with copies.
        var settings = new List<Setting>(await deviceOperations.GetSettingsAsync(deviceId, includeCurrentSettingValues, cancellationToken));

        foreach (var settingConfig in settingConfigs)
        {
            // A failing config is logged and skipped; whatever it changed before throwing stays in
            // the list, and the configs after it still run.
            try
            {
                settingConfig.UpdateSettingList(deviceId, device, settings, includeCurrentSettingValues);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "[{DeviceId}] Failed to update the settings list for {SettingName}", device.DeviceId, settingConfig.SettingName);
                }
            }
        }

        // Metadata-only lists skip the config reads, which could otherwise reach the device for
        // each configured setting.
        if (includeCurrentSettingValues)
        {
            // Names are looked up as they stand after all list edits, and entries are replaced by
            // index so their order is kept.
            for (int i = 0; i < settings.Count; i++)
            {
                if (!settingNameToConfig.TryGetValue(settings[i].Name, out var settingConfig))
                {
                    continue;
                }

                try
                {
                    // Null or false for UseAsync both use Get; the base Get returns null, which
                    // leaves the listed entry as it is.
                    var setting = settingConfig.UseAsync == true
                        ? await settingConfig.GetAsync(deviceId, device)
                        : settingConfig.Get(deviceId, device);
                    if (setting is not null)
                    {
                        settings[i] = setting;
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "[{DeviceId}] Failed to read {SettingName} for the settings list", device.DeviceId, settingConfig.SettingName);
                    }
                }
            }
        }

        // Statuses go on last, so entries that configs added or replaced carry them too.
        return settings.Select(ApplyStatuses).ToList();
    }

    /// <summary>
    /// Throws when the device library fails the write or the setting's config refuses it.
    /// </summary>
    public async Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken)
    {
        // Three outcomes: true means the config wrote it, false makes this method throw without
        // writing to the device, and null sends the write to the library.
        bool? isSet = null;
        // On a camera that renames a setting, a request for the config's own name gets no config
        // here and goes straight to the device.
        var settingConfig = await FindSettingConfigAsync(data.SettingName, cancellationToken);
        if (settingConfig is not null)
        {
            isSet = await settingConfig.SetAsync(data, device, cancellationToken);
        }

        if (isSet is null)
        {
            await deviceOperations.SetSettingAsync(data, cancellationToken);
        }
        else if (isSet == false)
        {
            throw new InvalidOperationException($"Could not set setting {data.SettingName}");
        }
    }

    /// <summary>
    /// Passes the change through the setting's config and raises <see cref="SettingChanged"/>
    /// with what the config returns. A firmware version change also goes to the language config,
    /// whose supported languages depend on it.
    /// </summary>
    public void OnSettingChanged(Setting changedSetting)
    {
        // The change is reported as the device gave it unless a config replaces it or returns
        // null.
        Setting? settingToReport = changedSetting;
        // This lookup is synchronous and may block on reading device metadata for dependent camera
        // configs.
        var settingConfig = FindSettingConfigForChange(changedSetting.Name);
        if (settingConfig is not null)
        {
            try
            {
                // When the config throws, settingToReport keeps the unchanged setting, so the raw
                // change is still reported.
                settingToReport = settingConfig.OnSettingChanged(changedSetting, device);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "[{DeviceId}] Failed to handle the change of {SettingName}", device.DeviceId, changedSetting.Name);
                }
            }
        }

        // The last check stops the language config from seeing the same firmware change twice when
        // it is already the config found for it.
        if (changedSetting.Name == SettingsConstants.FirmwareVersionSettingName
            && languageSelectionSettingConfig is not null
            && languageSelectionSettingConfig != settingConfig)
        {
            try
            {
                // Only the language config's own state is updated; its return value is not
                // reported.
                languageSelectionSettingConfig.OnSettingChanged(changedSetting, device);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "[{DeviceId}] Failed to pass the firmware version to {SettingName}", device.DeviceId, languageSelectionSettingConfig.SettingName);
                }
            }
        }

        // A config returns null to suppress the report entirely.
        if (settingToReport is not null)
        {
            RaiseSettingChanged(settingToReport);
        }
    }

    /// <summary>
    /// Keeps a copy of the statuses. When they changed, the device's settings are read again and
    /// each is raised as changed with the new statuses; devices without bulk reading are not read.
    /// </summary>
    public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
    {
        // The copy keeps later changes to the caller's set from reaching this provider.
        var newStatuses = new HashSet<SettingStatus>(statuses);
        bool changed;
        lock (statusesLock)
        {
            // SetEquals ignores order and duplicates, so an equal set such as {Tied} followed by
            // {Tied} does not trigger a re-read.
            changed = !this.statuses.SetEquals(newStatuses);
            this.statuses = newStatuses;
        }

        // The new statuses are already stored at this point, so later reads use them even when
        // nothing is re-read here.
        if (!changed || !device.SupportsBulkSettingsReading || string.IsNullOrEmpty(device.PrimaryConnectionBusDeviceId))
        {
            return;
        }

        // Going through GetSettingsAsync applies the configs' list edits, their values and the new
        // statuses to each setting.
        var settings = await GetSettingsAsync(device.PrimaryConnectionBusDeviceId, true, CancellationToken.None);
        foreach (var setting in settings)
        {
            // Raised directly because each setting already carries the statuses from
            // GetSettingsAsync.
            SettingChanged?.Invoke(setting);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Device events are detached before the configs are disposed, so no change is routed to a
        // config during or after its disposal.
        deviceEvents.SettingChanged -= OnDeviceSettingChanged;
        foreach (var settingConfig in settingConfigs)
        {
            settingConfig.SettingChanged -= OnConfigSettingChanged;
            // The base Dispose of each config also clears its own SettingChanged subscribers.
            settingConfig.Dispose();
        }

        disposed = true;
    }

    /// <summary>
    /// The configs for the device type, in the order they change the settings list.
    /// </summary>
    private List<SettingConfigBase> CreateSettingConfigs(
        ILoggerFactory loggerFactory,
        IGraphQlQuery graphQlQuery,
        ISubscription subscription,
        ICertificatesUtilities certificatesUtilities,
        IServiceProvider serviceProvider,
        DeviceType deviceType)
    {
        // The common configs run their list edits first, and the camera configs appended below run
        // after them.
        var settingConfigs = new List<SettingConfigBase>
        {
            new ManageAllSettingConfig(SettingsConstants.ManageAllSettingName),
            new CallsSettingConfig(SettingsConstants.CallsSettingName, deviceOperations),
            new ConnectionSettingConfig(SettingsConstants.ConnectionSettingName, deviceOperations),
            new AnsweringCallSettingConfig(SettingsConstants.AnsweringCallSettingName, deviceOperations),
            new ActiveAudioToneSettingConfig(SettingsConstants.ActiveAudioToneSettingName, deviceOperations),
            new AnswerIgnoreSettingConfig(SettingsConstants.AnswerIgnoreSettingName, deviceOperations),
            new ActiveCallAudioSettingConfig(SettingsConstants.ActiveCallAudioSettingName, deviceOperations),
            new AutoAnswerSettingConfig(SettingsConstants.AutoAnswerSettingName, deviceOperations),
            new AutoPauseMusicSettingConfig(SettingsConstants.AutoPauseMusicSettingName, deviceOperations),
            new AutoLockCallButtonModeConfig(SettingsConstants.AutoLockCallButtonModeSettingName, deviceOperations),
            new MuteReminderSettingConfig(SettingsConstants.MuteReminderSettingName),
            new MuteReminderTimeSettingConfig(SettingsConstants.MuteReminderTimeSettingName, deviceOperations),
            new NoiseExposureSettingConfig(NoiseExposureSettingName),
            new AncModeSettingConfig(AncModeSettingName, deviceOperations),
            new AncModeBoolSettingConfig(AncModeBoolSettingName, deviceOperations),
            new AncModeAdvancedSettingConfig(AncModeAdvancedSettingName, deviceOperations),
            new AncTransparencyStateSettingConfig(AncTransparencyStateSettingName, deviceOperations),
            new AntiStartleStandardSettingConfig(AntiStartleStandardSettingName, deviceOperations),
            new AntiStartleEnhancedSettingConfig(AntiStartleEnhancedSettingName, deviceOperations),
            new AntiStartleCombinedSettingConfig(AntiStartleSettingsConfigBase.CombinedAntiStartleSettingName, deviceOperations),
            new CustomButtonBehaviorSettingConfig(CustomButtonBehaviorSettingName, deviceOperations),
            new AALAcousticIncidentReportSettingConfig(loggerFactory, AALAcousticIncidentReportSettingName, subscription),
            // The language config disposes its subscription, so it gets one of its own.
            new LanguageSelectionSettingConfig(SettingsConstants.LanguageSelectionSettingName, deviceOperations,
                serviceProvider.GetRequiredService<IBus>().Subscribe(nameof(LanguageSelectionSettingConfig)), graphQlQuery),
            new ChangeDevicePasswordAdminSettingConfig(SettingsConstants.ChangeDevicePasswordAdminSettingName, deviceOperations, subscription),
            new InstallDeviceCertificateSettingConfig(SettingsConstants.InstallDeviceCertificateSettingName, deviceOperations, certificatesUtilities),
            new CreateDeviceCertificateSettingConfig(CreateDeviceCertificateSettingName, deviceOperations, certificatesUtilities),
            new DeleteDeviceCertificateSettingConfig(DeleteDeviceCertificateSettingName, deviceOperations),
            new CallStatusCheckInCallConfig(loggerFactory, SettingsConstants.CallStatusSettingName, deviceOperations, device),
            new BluetoothRemoteDeviceImageConfig(SettingsConstants.BluetoothRemoteDeviceImageSettingName, graphQlQuery),
            new ProductImagesSettingConfig(SettingsConstants.ProductImagesSettingName),
            new QuickStartUrlSettingConfig(SettingsConstants.QuickStartUrlSettingName),
        };

        // Camera-only configs are appended only for camera devices; on other devices those names
        // fall through to the library.
        if (deviceType == DeviceType.Camera)
        {
            settingConfigs.AddRange(
            [
                new CameraTrackingModeSettingConfig(SettingsConstants.CameraTrackingModeSettingName, deviceOperations),
                new CameraMovementSettingConfig(SettingsConstants.CameraMovementSettingName, deviceOperations),
                new MaximumZoomSettingConfig(SettingsConstants.MaximumZoomSettingName, deviceOperations),
                new TrackingEnabledSettingConfig(TrackingEnabledSettingName, deviceOperations),
                new RestartDeviceSettingConfig(SettingsConstants.RestartDeviceSettingName, deviceOperations),
                new RestoreDefaultsSettingConfig(SettingsConstants.RestoreDefaultsSettingName, deviceOperations),
                new RebootSettingConfig(SettingsConstants.RebootDeviceSettingName, deviceOperations),
            ]);
        }

        return settingConfigs;
    }

    /// <summary>
    /// A dependent camera config answers for the name it renames its camera setting to. The
    /// config registered under the name answers otherwise, unless it renames its setting on this
    /// device, in which case the device answers.
    /// </summary>
    private async Task<SettingConfigBase?> FindSettingConfigAsync(string settingName, CancellationToken cancellationToken)
    {
        // The first dependent camera config whose shown name matches wins; after the first
        // metadata read, each map comes from the per-device cache.
        foreach (var dependentCameraSettingConfig in dependentCameraSettingConfigs)
        {
            var settingNamesMap = await TryGetSettingNamesMapAsync(dependentCameraSettingConfig, cancellationToken);
            // A map whose two names are equal means nothing is renamed on this device, so it never
            // claims the name.
            if (settingNamesMap is { } map && map.SettingName != map.CameraSettingName && map.SettingName == settingName)
            {
                return dependentCameraSettingConfig;
            }
        }

        // Names without a config return null, so the caller goes to the device library.
        if (!settingNameToConfig.TryGetValue(settingName, out var settingConfig))
        {
            return null;
        }

        // For example, a config registered as "A" that maps to ("B", "C") on this camera answers
        // for "B" through the loop above, while a request for "A" returns null here. If the map
        // cannot be read, the config is returned as usual.
        if (settingConfig is DependentCameraSettingConfigBase dependentSettingConfig
            && await TryGetSettingNamesMapAsync(dependentSettingConfig, cancellationToken) is { } renamedMap
            && renamedMap.SettingName != renamedMap.CameraSettingName)
        {
            return null;
        }

        return settingConfig;
    }

    /// <summary>
    /// A change of a renamed camera setting goes to the dependent camera config that renames it.
    /// </summary>
    private SettingConfigBase? FindSettingConfigForChange(string settingName)
    {
        foreach (var dependentCameraSettingConfig in dependentCameraSettingConfigs)
        {
            // Blocks on the async lookup because the change path is synchronous.
            var settingNamesMap = TryGetSettingNamesMapAsync(dependentCameraSettingConfig, CancellationToken.None).GetAwaiter().GetResult();
            // Matched on the camera's name, because the device reports changes under it: with the
            // map ("B", "C"), a change of "C" goes to this config, which reports it as "B".
            if (settingNamesMap is { } map && map.SettingName != map.CameraSettingName && map.CameraSettingName == settingName)
            {
                return dependentCameraSettingConfig;
            }
        }

        // Null when no config is registered, so the change is reported unchanged.
        return settingNameToConfig.GetValueOrDefault(settingName);
    }

    /// <summary>
    /// Null when the device's settings metadata cannot be read.
    /// </summary>
    private async Task<(string SettingName, string CameraSettingName)?> TryGetSettingNamesMapAsync(DependentCameraSettingConfigBase dependentCameraSettingConfig, CancellationToken cancellationToken)
    {
        try
        {
            return await dependentCameraSettingConfig.GetSettingNamesMapAsync(device, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on rather than treated as an unreadable map.
            throw;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug(ex, "[{DeviceId}] Could not tell how {SettingName} is named on the camera", device.DeviceId, dependentCameraSettingConfig.SettingName);
            }

            // A failure is not cached, so the next lookup tries the device again; until then,
            // callers treat the config as not renamed.
            return null;
        }
    }

    private void OnDeviceSettingChanged(SettingChangeEventData settingChangeEventData)
    {
        // The device events cover other devices too; only changes whose path is this device's
        // primary or USB bus id are handled.
        if (!IsForThisDevice(settingChangeEventData.Path))
        {
            return;
        }

        OnSettingChanged(settingChangeEventData.Setting);
    }

    private void OnConfigSettingChanged(Setting setting)
    {
        // Settings a config announces itself skip every config's OnSettingChanged and only get the
        // statuses added.
        RaiseSettingChanged(setting);
    }

    private void RaiseSettingChanged(Setting setting)
    {
        SettingChanged?.Invoke(ApplyStatuses(setting));
    }

    private bool IsForThisDevice(string path)
    {
        // An empty path never matches, even if one of the device's bus ids is also empty.
        return !string.IsNullOrEmpty(path)
            && (path == device.PrimaryConnectionBusDeviceId || path == device.UsbConnectionBusDeviceId);
    }

    /// <summary>
    /// Adds the current statuses to a copy of the setting's metadata. Any status other than Tied
    /// and WarningOnDialogBox locks the setting, so it is disabled.
    /// </summary>
    private Setting ApplyStatuses(Setting setting)
    {
        HashSet<SettingStatus> currentStatuses;
        lock (statusesLock)
        {
            // Reading the reference under the lock is enough, because the set is replaced whole
            // and never changed in place.
            currentStatuses = statuses;
        }

        if (currentStatuses.Count == 0)
        {
            // With no statuses, the same instance is returned, not a copy.
            return setting;
        }

        var meta = setting.Meta ?? new BusListSettingsMetadata();
        // Existing statuses are kept and the current ones merged in. With {Tied}, Enabled stays as
        // the metadata had it; adding any status other than Tied or WarningOnDialogBox sets it to
        // false.
        return setting with
        {
            Meta = meta with
            {
                Statuses = meta.Statuses.Union(currentStatuses).ToList(),
                Enabled = meta.Enabled && currentStatuses.All(s => s is SettingStatus.Tied or SettingStatus.WarningOnDialogBox)
            }
        };
    }
}
