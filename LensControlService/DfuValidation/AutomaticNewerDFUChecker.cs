/*
 * Runs a background check loop for each attached device that decides whether a firmware update
 * (DFU) is available and allowed, and publishes the resulting warnings as DeviceDFUStatusResponse
 * events. Bus events attach, update and detach devices. They also feed battery and in-call setting
 * readings into concurrent dictionaries and carry postpone requests and policy changes, whose
 * per-device counts and limits are persisted in the object database. Each tracked device has an
 * entry holding its latest data, its next check time and a cancellation source, and
 * TryStartDfuCheckNow moves that time to now and cancels the source to wake the loop early. A
 * postpone limit exceeded on request or on policy arrival, or an overdue postpone found by the
 * sweep that runs while the desktop UI client is registered, leads to a ScheduleDfuRequested event
 * instead.
 */
namespace LensControlService.DfuValidation;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DfuExecution;
using Events;
using Interfaces;
using Interfaces.Configuration;
using Interfaces.Database;
using LensServiceApi.Messages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValnenexDeviceApi;
using Utilities;
using Utilities.ConfigurationOptions;
using Utilities.Wrappers;

/// <summary>
/// Event handlers and the per-device loops run on different threads, so per-device state is kept in
/// concurrent dictionaries and the desktop-client flag is guarded by a lock.
/// </summary>
public class AutomaticNewerDFUChecker : EventHandlingBackgroundService
{
    private const string ServiceName = "AutomaticNewerDFUChecker";

    /// <summary>
    /// Database key under which the whole postpone dictionary is read in the constructor and
    /// rewritten by TrySavePostponeDFUData.
    /// </summary>
    private readonly string postponeDFUKeyName = "PostponeDFUData";
    /// <summary>
    /// A postpone limit of -1 means postpones are unlimited: such entries never force a DFU in
    /// HandlePostponedDFURequested, and a policy carrying -1 for a known device takes its own
    /// early-returning branch in HandlePoliciesUpdatePostponeChanged.
    /// </summary>
    private readonly int defaultMaxPostponeDfuLimit = -1;
    /// <summary>
    /// Lock object that serializes desktop client register and unregister with the attach handler,
    /// so ldRunning and the overdue-postpone sweep change together.
    /// </summary>
    private readonly LDRegistrationLock ldRegistrationActions = new ();

    /// <summary>
    /// Length of the throttle window in ForceNewerDfuCheck; a forced check requested within this
    /// many seconds of the previous accepted one is ignored.
    /// </summary>
    private readonly double automaticNewerDFUCheckAllowedForceIntervalInSeconds;
    /// <summary>
    /// Seconds added to a device's next check time each time its loop runs a full check; the
    /// constructor keeps it above the minimum interval.
    /// </summary>
    private readonly double automaticNewerDFUCheckRetryIntervalInSeconds;
    /// <summary>
    /// Length of one postpone period, used both for DateWhenPostponeFinishes and for the delayed
    /// recheck after a postpone.
    /// </summary>
    private readonly double postponeDfuInHours;
    /// <summary>
    /// Latest settings metadata per device id; IsBatteryMediumLevelAsync reads it to learn which
    /// battery settings a device reports.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceSettingsMetadataRead> deviceSettingMetadata;
    /// <summary>
    /// Per-device battery readiness flags, true at level 50 or more, with one dictionary each for a
    /// single battery, the left earbud and the right earbud; a key is absent until the first valid
    /// reading arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceSBatteryLevelAcceptable;
    private readonly ConcurrentDictionary<string, bool> deviceLEBatteryLevelAcceptable;
    private readonly ConcurrentDictionary<string, bool> deviceREBatteryLevelAcceptable;
    /// <summary>
    /// Last in-call reading per device, true only when the setting value printed as the string
    /// True.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceInCallStatus;
    private readonly IAutomaticNewerDFUWarningsProcessor automaticNewerDFUWarningsProcessor;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IObjectDatabase database;
    private readonly ITaskHelper taskHelper;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    /// <summary>
    /// Fixed wait in seconds after publishing a setting request before the cached reply is read; it
    /// is also the polling step of IsBatteryMediumLevelAsync.
    /// </summary>
    private readonly double waitForDeviceSettingDataUpdateInSeconds;
    private readonly string databaseKeyDirectory;
    /// <summary>
    /// Whether the desktop UI client is registered; read and written only under
    /// ldRegistrationActions.
    /// </summary>
    private bool ldRunning;
    /// <summary>
    /// Global in-call flag from InCallUpdated, passed to the warnings processor together with the
    /// per-device in-call readings.
    /// </summary>
    private bool currentlyInCall;
    private readonly bool cloudConnectivityDisabled;

    public AutomaticNewerDFUChecker(
        ILogger<AutomaticNewerDFUChecker> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<DfuOptions> dfuOptions,
        IOptions<LensOptions> lensOptions,
        IOptions<ServiceOptions> serviceOptions,
        IBus eventBus,
        IFirmwareVersionGetter newestFirmwareVersionGetter,
        IAutomaticNewerDFUWarningsProcessor automaticNewerDFUWarningsProcessor,
        IObjectDatabase objectDatabase,
        ITaskHelper taskHelper)
        : base(logger, ServiceName, eventBus, ShutdownTimeouts.DefaultBackgroundService)
    {
        // Each bus event type is routed to one handler; the battery and in-call replies requested
        // through GetDeviceSetting come back through the DeviceSettingValueRead registration.
        subscription
            .RegisterBlocking<DeviceAttached>(this.HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceDetached>(this.HandleDeviceDetached)
            .RegisterBlocking<DeviceUpdated>(this.HandleDeviceUpdatedEvent)
            .RegisterBlocking<DeviceSettingValueRead>(this.HandleDeviceSettingEvent)
            .RegisterBlocking<DeviceSettingsMetadataRead>(this.HandleDeviceSettingsMetadataRead)
            .RegisterBlocking<GetAvailableNewerDFURequest>(this.HandleGetAvailableNewerDFU)
            .RegisterBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated)
            .RegisterBlocking<DfuStatusChanged>(this.HandleDfuStatusChanged)
            .RegisterBlocking<PostponeDFURequested>(this.HandlePostponedDFURequested)
            .RegisterBlocking<InCallUpdated>(this.HandleInCallUpdated)
            .RegisterBlocking<ClientRegistered>(this.HandleClientRegistered)
            .RegisterBlocking<ClientUnregistered>(this.HandleClientUnregistered)
            .RegisterBlocking<PoliciesUpdatePostponeChanged>(this.HandlePoliciesUpdatePostponeChanged);

        this.databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        this.firmwareVersionGetter = newestFirmwareVersionGetter;
        this.logger = logger;
        this.serviceOptions = serviceOptions;
        this.database = objectDatabase;
        this.taskHelper = taskHelper;

        this.automaticNewerDFUWarningsProcessor = automaticNewerDFUWarningsProcessor;
        this.automaticNewerDFUCheckRetryIntervalInSeconds = dfuOptions.Value.AutomaticNewerDFUCheckRetryIntervalInSeconds;
        this.postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
        this.automaticNewerDFUCheckAllowedForceIntervalInSeconds = dfuOptions.Value.AutomaticNewerDFUCheckAllowedForceIntervalInSeconds;
        this.waitForDeviceSettingDataUpdateInSeconds = dfuOptions.Value.WaitForDeviceSettingDataUpdateInSeconds;
        this.deviceSettingMetadata = new ConcurrentDictionary<string, DeviceSettingsMetadataRead>();
        this.deviceSBatteryLevelAcceptable = new ConcurrentDictionary<string, bool>();
        this.deviceLEBatteryLevelAcceptable = new ConcurrentDictionary<string, bool>();
        this.deviceREBatteryLevelAcceptable = new ConcurrentDictionary<string, bool>();
        this.deviceInCallStatus = new ConcurrentDictionary<string, bool>();
        this.cloudConnectivityDisabled = lensOptions.Value.DisableCloudConnectivity;

        // A minimum interval of 0 keeps the 5-minute CheckInterval default from the property
        // initializer, which has already run at this point; any other value replaces it.
        var checkMinimumIntervalInSeconds = dfuOptions.Value.AutomaticNewerDFUCheckMinimumIntervalInSeconds;
        this.CheckInterval = checkMinimumIntervalInSeconds == 0 ?
            this.CheckInterval :
            TimeSpan.FromSeconds(checkMinimumIntervalInSeconds);

        // The retry interval must exceed the minimum interval: a minimum of 300 with a retry of
        // 300 or 120 gives a retry interval of 301 seconds, and a minimum of 0 with a retry of 0
        // or less gives 1.
        if (this.automaticNewerDFUCheckRetryIntervalInSeconds <= checkMinimumIntervalInSeconds)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"DFU retry interval set to invalid value {this.automaticNewerDFUCheckRetryIntervalInSeconds}. Using default: {checkMinimumIntervalInSeconds}.");
            }

            this.automaticNewerDFUCheckRetryIntervalInSeconds = checkMinimumIntervalInSeconds + 1;
        }

        // Postpone data survives restarts: the stored dictionary is loaded once here, and a null
        // read starts an empty one.
        this.DeviceIdDfuPostponesDataPairs = this.database.Read<ConcurrentDictionary<string, PostponeUpdateData>>(this.postponeDFUKeyName, this.databaseKeyDirectory)
                                             ?? new ConcurrentDictionary<string, PostponeUpdateData>();
    }

    /// <summary>
    /// Postpone count, limit, end time and policy target per device id; the entries are objects
    /// changed in place, and the whole dictionary is saved after such changes.
    /// </summary>
    public ConcurrentDictionary<string, PostponeUpdateData> DeviceIdDfuPostponesDataPairs { get; private set; }

    /// <summary>
    /// Longest time a device loop sleeps before it re-reads its next check time; a wake-up through
    /// the retry cancellation source ends the sleep early.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One entry per tracked device; its presence keeps that device's check loop alive, so removing
    /// it stops the loop on its next pass.
    /// </summary>
    public ConcurrentDictionary<string, DeviceDataAndNextTimeForAutomaticNewerDfuCheck> DeviceDataAndNextTimeForAutomaticDFUCheckPairs { get; private set; } = new ConcurrentDictionary<string, DeviceDataAndNextTimeForAutomaticNewerDfuCheck>();

    /// <summary>
    /// Per device, the time until which further forced checks are ignored.
    /// </summary>
    public ConcurrentDictionary<string, DateTimeOffset> DeviceIdLastTimeForcedNewerDfuPairs { get; private set; } = new ConcurrentDictionary<string, DateTimeOffset>();

    private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new ();

    /// <summary>
    /// Levels of 49 or below count as insufficient and 50 or above as sufficient; with whole-number
    /// levels there is no gap between the two.
    /// </summary>
    private readonly long batteryInsufficientForDFULevel = 49;
    private readonly long batterySufficientForDFULevel = 50;

    #region Event Handlers
    /// <summary>
    /// Reacts only in the desktop configuration flavor and only to the client whose registered name
    /// matches; clearing the flag stops the overdue-postpone sweeps on later attaches.
    /// </summary>
    private void HandleClientUnregistered(ClientUnregistered unregistered)
    {
        if (this.serviceOptions.Value.ConfigurationFlavor != ConfigurationFlavor.LensDesktop)
        {
            return;
        }

        if (unregistered.Name != "Lens Desktop UI")
        {
            return;
        }

        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("Client unregistered.");
        }

        lock (this.ldRegistrationActions)
        {
            this.ldRunning = false;
        }
    }

    /// <summary>
    /// Marks the desktop client as running and sweeps at once for devices whose postpone period
    /// ended after they reached their limit, so an update deferred while no client was present is
    /// scheduled now.
    /// </summary>
    private void HandleClientRegistered(ClientRegistered registered)
    {
        if (this.serviceOptions.Value.ConfigurationFlavor != ConfigurationFlavor.LensDesktop)
        {
            return;
        }

        if (registered.Name != "Lens Desktop UI")
        {
            return;
        }

        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation($"Client registered. Addressing any expired postpone DFUs.");
        }

        lock (this.ldRegistrationActions)
        {
            this.ldRunning = true;
            this.ExecuteDfuForOverduePostponeDevices();
        }
    }

    /// <summary>
    /// Selects postpone entries with a finite limit, a count at or above that limit and an end time
    /// already passed; for example limit 3, count 3 and an end time an hour ago is selected, while
    /// limit 3 with count 2 is skipped. Only devices that are currently tracked are kept.
    /// </summary>
    private void ExecuteDfuForOverduePostponeDevices()
    {
        var devicesPostponeDataForDfu = this.DeviceIdDfuPostponesDataPairs
            .Where(
                x => x.Value.AllowedNumberOfPostpones != -1
                    && x.Value.AllowedNumberOfPostpones <= x.Value.NumberOfPostpones
                    && x.Value.DateWhenPostponeFinishes <= DateTime.UtcNow)
            .ToList();

        var devicesIdsForDfu = devicesPostponeDataForDfu.Select(x => x.Key).ToList();

        var devicesDataForDfu = this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs
            .Where(x => devicesIdsForDfu.Contains(x.Key))
            .Select(x => x.Value.DeviceData).ToList();

        // Nothing to do when none of the selected devices is tracked.
        if (!devicesDataForDfu.Any())
        {
            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("No device with expired postpone DFU.");
            }

            return;
        }

        // CheckDfuRequirements waits on setting replies with delays, so the sweep runs on a
        // background task and the caller leaves its lock right away.
        _ = Task.Run(async () =>
        {
            foreach (var currentDeviceData in devicesDataForDfu)
            {
                var listOfStatusesForCurrentDevice = new List<DFUWarning>();
                await this.CheckDfuRequirements(currentDeviceData, listOfStatusesForCurrentDevice);
                // The DFU is scheduled only when none of this device's warnings belongs to
                // DFUWarningUtilities.WarningsBlockingDFU.
                if (!listOfStatusesForCurrentDevice.Intersect(DFUWarningUtilities.WarningsBlockingDFU).Any())
                {
                    var recheckData = devicesPostponeDataForDfu.FirstOrDefault(x => x.Key == currentDeviceData.DeviceId).Value;
                    if (recheckData != null)
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation("Device reached postpone limit. Scheduling DFU for: deviceId=" + currentDeviceData.DeviceId + ", version=" + recheckData.Version);
                        }

                        // A null UseLatest counts as use-latest, so a postpone entry without a
                        // policy target schedules the newest firmware.
                        this.ScheduleDfu(recheckData.UseLatest ?? true, currentDeviceData.DeviceId, recheckData.Version, recheckData.ArchiveUrl);

                        // Resetting the count to 0 and saving keeps the device out of later sweeps
                        // until it reaches its limit again.
                        this.DeviceIdDfuPostponesDataPairs[currentDeviceData.DeviceId].NumberOfPostpones = 0;
                        this.TrySavePostponeDFUData();
                    }
                }
            }
        });
    }

    /// <summary>
    /// The call state affects the warnings of every device, so every tracked device is woken for an
    /// immediate check.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated updated)
    {
        this.currentlyInCall = updated.IsInCall;

        foreach (var (deviceId, dataAndTimes) in this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs)
        {
            this.TryStartDfuCheckNow(deviceId);
        }
    }

    /// <summary>
    /// A successful update resets the device's postpone count; any other status is only logged and
    /// the count stays.
    /// </summary>
    private void HandleDfuStatusChanged(DfuStatusChanged changed)
    {
        if (changed.ScheduleStatus == LensServiceApi.Messages.DfuStatus.Succeeded)
        {
            this.TryClearPostponeStatusForDevice(changed.DeviceId);
        }
        else
        {
            if (this.logger.IsEnabled(LogLevel.Warning))
            {
                this.logger.LogWarning($"DFU failed: deviceId='{changed.DeviceId}', ScheduleStatus='{changed.ScheduleStatus}'");
            }
        }
    }

    /// <summary>
    /// Only the count is reset, while limit, policy target and end time stay; an unknown device id
    /// is ignored without saving.
    /// </summary>
    private void TryClearPostponeStatusForDevice(string deviceId)
    {
        if (this.DeviceIdDfuPostponesDataPairs.TryGetValue(deviceId, out var postponeData))
        {
            postponeData.NumberOfPostpones = 0;
            this.TrySavePostponeDFUData();
        }
    }

    /// <summary>
    /// Writes the whole dictionary, not just the changed entry, under the same key the constructor
    /// reads.
    /// </summary>
    private void TrySavePostponeDFUData()
    {
        this.database.Save(this.DeviceIdDfuPostponesDataPairs, this.postponeDFUKeyName, this.databaseKeyDirectory);
    }

    /// <summary>
    /// Handles events when new device has been attached.
    /// </summary>
    /// <param name="deviceAttached">Event.</param>
    public void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        // Puts the device into the warnings processor cache and starts its check loop if it is not
        // tracked yet.
        this.AttachOrUpdateDevice(deviceAttached.Properties);

        // The sweep only considers tracked devices, so while the desktop client is registered a
        // device that was absent at registration is picked up here once attached.
        lock (this.ldRegistrationActions)
        {
            if (this.ldRunning)
            {
                this.ExecuteDfuForOverduePostponeDevices();
            }
        }
    }

    /// <summary>
    /// Handles an event when device is updated.
    /// </summary>
    /// <param name="deviceUpdated">Event.</param>
    public void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        this.AttachOrUpdateDevice(deviceUpdated.Properties);

        // Only updates carrying a multi-component state trigger an immediate check; other updates
        // just refresh the stored device data for the next scheduled pass.
        if (deviceUpdated.Properties.MultiComponentState != null)
        {
            this.TryStartDfuCheckNow(deviceUpdated.Properties.DeviceId);
        }
    }

    /// <summary>
    /// Handles an event when DevicesEnumerated.
    /// </summary>
    /// <param name="devicesEnumerated">Event.</param>
    public void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        // Enumeration refreshes or starts tracking for each listed device but neither sweeps for
        // overdue postpones nor wakes any check.
        foreach (var deviceData in devicesEnumerated.DevicesProperties)
        {
            this.AttachOrUpdateDevice(deviceData);
        }
    }

    /// <summary>
    /// Handles an event when device is detached.
    /// </summary>
    /// <param name="deviceDetached">Event.</param>
    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Clears the processor cache and stops this device's loop before asking the processor
        // which remaining devices need a new check because of the detach.
        this.automaticNewerDFUWarningsProcessor.RemoveDeviceFromCache(deviceDetached.Properties);
        this.RemoveDeviceFromNewerDFUCheck(deviceDetached.Properties.DeviceId);

        foreach (var deviceId in this.automaticNewerDFUWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Detach))
        {
            this.TryStartDfuCheckNow(deviceId);
        }
    }

    /// <summary>
    /// Handles an event when device is attached, or updated.
    /// </summary>
    /// <param name="deviceData">Device data.</param>
    private void AttachOrUpdateDevice(DeviceData deviceData)
    {
        // The processor cache is filled first, then tracking is updated, which may start the check
        // loop on a background task.
        this.automaticNewerDFUWarningsProcessor.AddDeviceToCache(deviceData);
        this.TryAddDeviceToNewerDfuCheck(deviceData);
    }

    private void HandleGetAvailableNewerDFU(GetAvailableNewerDFURequest newerDfuRequest)
    {
        // Client requests go through the throttle in ForceNewerDfuCheck rather than waking the
        // loop directly.
        this.ForceNewerDfuCheck(newerDfuRequest.DeviceId);
    }

    /// <summary>
    /// Updates cached device setting values.
    /// </summary>
    /// <param name="device">Event.</param>
    private void HandleDeviceSettingEvent(DeviceSettingValueRead device)
    {
        // Battery and in-call replies update the cached flags; UpdateDeviceSetting ignores other
        // setting names.
        this.UpdateDeviceSetting(device.DeviceId, device.Setting);
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        this.UpdateDeviceSettingsMetadata(metadata);
    }

    private void HandlePostponedDFURequested(PostponeDFURequested requested)
    {
        // For a known device the count is incremented on the same object held as postponeData, so
        // the limit test sees the new count; for example limit 2 and count 2 becomes 3, which
        // exceeds 2 and schedules the DFU instead of postponing.
        if (this.DeviceIdDfuPostponesDataPairs.TryGetValue(requested.DeviceId, out var postponeData))
        {
            this.DeviceIdDfuPostponesDataPairs[requested.DeviceId].NumberOfPostpones++;
            if (postponeData.AllowedNumberOfPostpones != this.defaultMaxPostponeDfuLimit
                && postponeData.NumberOfPostpones > postponeData.AllowedNumberOfPostpones)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("[" + requested.DeviceId + "] Postpone request failed, limit reached, scheduling DFU");
                }

                this.ScheduleDfu(postponeData.UseLatest ?? true, requested.DeviceId, postponeData.Version, postponeData.ArchiveUrl);
                // Returns before saving and before waking the check, so the incremented count
                // stays in memory until a later save writes the dictionary.
                return;
            }
            else
            {
                // Within the limit, or with a limit of -1, a new postpone period starts now and a
                // recheck is timed for its end.
                this.DeviceIdDfuPostponesDataPairs[requested.DeviceId].DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(this.postponeDfuInHours);
                this.RecheckAfterPostponeFinishes(requested);
            }
        }
        else
        {
            // First postpone for a device without an entry: the count starts at 1, UseLatest stays
            // null and the limit keeps the PostponeUpdateData default.
            this.DeviceIdDfuPostponesDataPairs.TryAdd(
                requested.DeviceId,
                new PostponeUpdateData { NumberOfPostpones = 1, DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(this.postponeDfuInHours), UseLatest = default(bool?) });
            this.RecheckAfterPostponeFinishes(requested);
        }

        this.TrySavePostponeDFUData();

        // Immediate check so the new postpone state shows up in a published status right away.
        this.TryStartDfuCheckNow(requested.DeviceId);
    }

    /// <summary>
    /// Waits one postpone period plus one second, so 24 hours becomes 24:00:01 and the
    /// DateWhenPostponeFinishes set just before is already past when the check runs; shutdown
    /// cancels the wait.
    /// </summary>
    private void RecheckAfterPostponeFinishes(PostponeDFURequested requested)
    {
        _ = Task.Run(async () =>
        {
            var secondsSafetyBuffer = 1;
            var delay = TimeSpan.FromHours(this.postponeDfuInHours);
            delay = delay.Add(TimeSpan.FromSeconds(secondsSafetyBuffer));
            await this.taskHelper.Delay(delay, this.gracefulShutdownToken);
            this.TryStartDfuCheckNow(requested.DeviceId);
        });
    }

    /// <summary>
    /// Wakes a tracked device's loop: the next check time becomes now and cancelling the retry
    /// source ends any CheckInterval sleep, after which WaitUntilNextTryForNewerDfuAsync installs a
    /// fresh source. Untracked ids are ignored.
    /// </summary>
    private void TryStartDfuCheckNow(string deviceId)
    {
        if (this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.ContainsKey(deviceId))
        {
            this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceId].NextAutomaticDFUCheck = DateTimeOffset.UtcNow;
            this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceId].RetryCancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Forces newer DFU check.
    /// </summary>
    /// <param name="deviceId">Device ID.</param>
    public void ForceNewerDfuCheck(string deviceId)
    {
        // Fast path without the lock: ignore the request while the stored time is still in the
        // future.
        if (this.DeviceIdLastTimeForcedNewerDfuPairs.ContainsKey(deviceId) &&
            this.DeviceIdLastTimeForcedNewerDfuPairs[deviceId] >= DateTimeOffset.UtcNow)
        {
            return;
        }

        // The test is repeated under the lock so two concurrent requests cannot both pass; with a
        // 60-second interval, a force at 10:00:00 stores 10:01:00, one at 10:00:30 is ignored and
        // one at 10:01:05 proceeds.
        lock (this.DeviceIdLastTimeForcedNewerDfuPairs)
        {
            if (this.DeviceIdLastTimeForcedNewerDfuPairs.ContainsKey(deviceId) &&
                this.DeviceIdLastTimeForcedNewerDfuPairs[deviceId] >= DateTimeOffset.UtcNow)
            {
                return;
            }

            this.DeviceIdLastTimeForcedNewerDfuPairs.AddOrUpdate(
                deviceId,
                DateTimeOffset.UtcNow.AddSeconds(this.automaticNewerDFUCheckAllowedForceIntervalInSeconds),
                (key, oldValue) => DateTimeOffset.UtcNow.AddSeconds(this.automaticNewerDFUCheckAllowedForceIntervalInSeconds));

            this.TryStartDfuCheckNow(deviceId);
        }
    }

    /// <summary>
    /// Async flag for device battery readiness for DFU, if needed metadata was
    /// not received yet, do not give any result.
    /// </summary>
    /// <param name="deviceId">Device Id.</param>
    /// <returns>If true return true - battery is fine and could be used for update DFU, else false, update can not be started.</returns>
    public async Task<bool> IsBatteryMediumLevelAsync(string deviceId)
    {
        // Polls every waitForDeviceSettingDataUpdateInSeconds until the metadata is known and
        // every battery setting it lists has a stored flag, publishing a setting request on each
        // pass that still lacks one; otherwise only shutdown cancellation ends the loop.
        while (true)
        {
            try
            {
                await this.taskHelper.Delay(TimeSpan.FromSeconds(this.waitForDeviceSettingDataUpdateInSeconds), this.gracefulShutdownToken);
                // Without metadata the device's battery settings are unknown, so keep waiting.
                if (!this.deviceSettingMetadata.ContainsKey(deviceId))
                {
                    continue;
                }

                if (this.deviceSettingMetadata[deviceId].SettingsMetadata.Where(
                    x => x.Name == "Singular Battery Info").Count() > 0
                    && !this.deviceSBatteryLevelAcceptable.ContainsKey(deviceId))
                {
                    this.GetDeviceSetting(deviceId, "Singular Battery Info");
                    continue;
                }

                // A missing flag for either earbud leads to requesting both sides; each reply
                // lands in its own dictionary through UpdateDeviceSetting.
                if (this.deviceSettingMetadata[deviceId].SettingsMetadata.Where(
                    x => x.Name == "Left Earbud Battery Info").Count() > 0
                    && !this.deviceLEBatteryLevelAcceptable.ContainsKey(deviceId))
                {
                    this.GetDeviceSetting(deviceId, "Left Earbud Battery Info");
                    this.GetDeviceSetting(deviceId, "Right Earbud Battery Info");
                    continue;
                }

                if (this.deviceSettingMetadata[deviceId].SettingsMetadata.Where(
                    x => x.Name == "Right Earbud Battery Info").Count() > 0
                    && !this.deviceREBatteryLevelAcceptable.ContainsKey(deviceId))
                {
                    this.GetDeviceSetting(deviceId, "Left Earbud Battery Info");
                    this.GetDeviceSetting(deviceId, "Right Earbud Battery Info");
                    continue;
                }
            }
            catch (TaskCanceledException)
            {
                throw;
            }

            // Reached when every battery setting listed in the metadata has a flag, or when the
            // device lists none.
            break;
        }

        // Any flag that is present and false makes the result false; absent flags count as fine,
        // so a device with no battery settings returns true.
        if (this.deviceSBatteryLevelAcceptable.ContainsKey(deviceId) && !this.deviceSBatteryLevelAcceptable[deviceId])
        {
            return false;
        }

        if (this.deviceREBatteryLevelAcceptable.ContainsKey(deviceId) && !this.deviceREBatteryLevelAcceptable[deviceId])
        {
            return false;
        }

        if (this.deviceLEBatteryLevelAcceptable.ContainsKey(deviceId) && !this.deviceLEBatteryLevelAcceptable[deviceId])
        {
            return false;
        }

        return true;
    }

    private void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // Policy changes for the application's own device id are ignored.
        if (postponeDfuRequested.DeviceId == postponeDfuRequested.ApplicationDeviceId)
        {
            return;
        }

        // Unlimited policy (-1) for a known device: the stored limit becomes -1 so no count can
        // force a DFU, the device is checked at once, and the settings update is published here
        // because this branch returns early.
        if (this.DeviceIdDfuPostponesDataPairs.ContainsKey(postponeDfuRequested.DeviceId)
            && postponeDfuRequested.AllowUpdatePostponeTimes == this.defaultMaxPostponeDfuLimit)
        {
            this.UpdatePostponeData(postponeDfuRequested);
            this.TryStartDfuCheckNow(postponeDfuRequested.DeviceId);

            this.subscription.Publish(new DeviceSoftwareSettingsUpdated
            {
                AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString(),
                DeviceId = postponeDfuRequested.LensDeviceId,
            });
            return;
        }

        if (this.DeviceIdDfuPostponesDataPairs.ContainsKey(postponeDfuRequested.DeviceId))
        {
            // The count is read before UpdatePostponeData, which may clear it, so the test uses
            // the count from before the policy change; for example count 4 with a new limit of 3
            // schedules the DFU at once using the policy's own target.
            var postponeTimes = this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].NumberOfPostpones;

            this.UpdatePostponeData(postponeDfuRequested);

            if (postponeTimes > postponeDfuRequested.AllowUpdatePostponeTimes)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("[" + postponeDfuRequested.DeviceId + "] Postpone limit already reached when policy arrived, scheduling DFU");
                }

                this.ScheduleDfu(postponeDfuRequested.UseLatest ?? true, postponeDfuRequested.DeviceId, postponeDfuRequested.Version, postponeDfuRequested.ArchiveUrl);
            }
        }
        else
        {
            // Unknown device: a fresh entry with count 0 and no end time stores the policy, is
            // saved and is checked at once.
            this.DeviceIdDfuPostponesDataPairs.TryAdd(
                postponeDfuRequested.DeviceId, new PostponeUpdateData
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = default,
                    AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes,
                    UseLatest = postponeDfuRequested.UseLatest,
                    Version = postponeDfuRequested.Version,
                    ArchiveUrl = postponeDfuRequested.ArchiveUrl,
                });
            this.TrySavePostponeDFUData();
            this.TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
        }

        // Forward event so desktop receives DeviceSoftwareSettingsUpdated and can update Policies (e.g. response is received when GetPolicies is not called)
        this.subscription.Publish(new DeviceSoftwareSettingsUpdated
        {
            AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString(),
            DeviceId = postponeDfuRequested.LensDeviceId,
        });
    }

    /// <summary>
    /// ShouldClearNumberOfPostpones decides from the new UseLatest and Version whether the count
    /// restarts, then the policy fields are overwritten and the dictionary saved. The device id
    /// must already have an entry, or the indexer throws KeyNotFoundException.
    /// </summary>
    private void UpdatePostponeData(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        if (this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId]
            .ShouldClearNumberOfPostpones(postponeDfuRequested.UseLatest, postponeDfuRequested.Version))
        {
            this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].NumberOfPostpones = 0;
        }
        this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes;
        this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].UseLatest = postponeDfuRequested.UseLatest;
        this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].Version = postponeDfuRequested.Version;
        this.DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].ArchiveUrl = postponeDfuRequested.ArchiveUrl;

        this.TrySavePostponeDFUData();
    }
    #endregion
    #region Methods

    #region Device methods

    /// <summary>
    /// Stops DFU checker for the device and removes it from the check dictionary.
    /// </summary>
    /// <param name="deviceId">Device Id.</param>
    public void RemoveDeviceFromNewerDFUCheck(string deviceId)
    {
        // Cancelling the source wakes a loop sleeping in WaitUntilNextTryForNewerDfuAsync; that
        // loop then finds no entry and exits.
        if (this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.TryRemove(deviceId, out var data))
        {
            data.RetryCancellationTokenSource.Cancel();
        }

        // Published even if the device was not tracked, and carries only the device id with no
        // version or statuses.
        this.subscription.Publish(new DeviceDFUStatusResponse
        {
            DeviceId = deviceId,
        });
    }

    /// <summary>
    /// Attempts to add device to dictionary for checking DFU, if not already there.
    /// </summary>
    /// <param name="deviceData">DeviceInfo.</param>
    public void TryAddDeviceToNewerDfuCheck(DeviceData deviceData)
    {
        // Closed, invalid or detached devices are not tracked; an existing entry for them is left
        // as is.
        if (deviceData.State == DeviceState.Closed
            || !deviceData.Attached
            || deviceData.State == DeviceState.Invalid)
        {
            return;
        }

        // A new device is checked at once because its next check time is now.
        if (!this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.ContainsKey(deviceData.DeviceId))
        {
            var data = new DeviceDataAndNextTimeForAutomaticNewerDfuCheck
            {
                DeviceData = deviceData,
                NextAutomaticDFUCheck = DateTimeOffset.UtcNow,
                RetryCancellationTokenSource = new CancellationTokenSource(),
            };

            // TryAdd fails when another handler added the device between the two calls; returning
            // here means only the handler that added the entry starts a loop for it.
            if (!this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.TryAdd(deviceData.DeviceId, data))
            {
                return;
            }

            // The loop runs on a thread-pool task and is not awaited; it stops when the entry goes
            // away or on shutdown.
            _ = Task.Run(async () =>
            {
                await this.CheckAutomaticNewerFirmwareUpdateAsync(deviceData);
            });
        }
        else
        {
            // For a known device only its data is replaced; the running loop reads DeviceData from
            // the entry on each pass, so it picks this up next time.
            this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceData.DeviceId].DeviceData = deviceData;
        }
    }

    /// <summary>
    /// Updates device setting values, if the value changed they also update cache for battery level flags.
    /// </summary>
    /// <param name="deviceId"> Device id. </param>
    /// <param name="setting"> Device setting.</param>
    public void UpdateDeviceSetting(string deviceId, Setting setting)
    {
        // The three battery settings share a compound layout whose Level member holds the level.
        if (setting.Name == "Singular Battery Info" ||
           setting.Name == "Left Earbud Battery Info" ||
           setting.Name == "Right Earbud Battery Info")
        {
            // Readings without a Level member are dropped with a warning, so no flag is stored and
            // IsBatteryMediumLevelAsync keeps requesting the setting.
            if (setting.ValueCompound == null || !setting.ValueCompound.Exists(x => x.Name == "Level"))
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning($"[{deviceId}] Device setting {setting.Name} have unknown composition");
                }

                return;
            }

            var batteryLevel = setting.ValueCompound.First(x => x.Name == "Level").ValueInt;

            if (setting.Name == "Singular Battery Info")
            {
                this.UpdateBatteryLevel(this.deviceSBatteryLevelAcceptable, deviceId, batteryLevel);
            }

            if (setting.Name == "Left Earbud Battery Info")
            {
                this.UpdateBatteryLevel(this.deviceLEBatteryLevelAcceptable, deviceId, batteryLevel);
            }

            if (setting.Name == "Right Earbud Battery Info")
            {
                this.UpdateBatteryLevel(this.deviceREBatteryLevelAcceptable, deviceId, batteryLevel);
            }
        }

        // The in-call value is stored as true only when it prints as True; a null value stores
        // false.
        if (setting.Name == "Call Status Check InCall")
        {
            if (this.deviceInCallStatus.ContainsKey(deviceId))
            {
                this.deviceInCallStatus[deviceId] = setting?.Value?.ToString() == "True";
            }
            else
            {
                this.deviceInCallStatus.TryAdd(deviceId, setting?.Value?.ToString() == "True");
            }
        }
    }

    /// <summary>
    /// Updates specific battery level dictionary and triggers a DFU check when battery readiness changed.
    /// </summary>
    /// <param name="batteryDataCollection">Battery level dictionary that will be updated.</param>
    /// <param name="deviceId">Device id.</param>
    /// <param name="batteryLevel">Battery level.</param>
    private void UpdateBatteryLevel(ConcurrentDictionary<string, bool> batteryDataCollection, string deviceId, long? batteryLevel)
    {
        // A null level compares as false and counts as insufficient. Example: stored true and a
        // new level of 45, which is at most 49, means readiness changed, so the flag becomes false
        // and the device is checked at once; stored true and level 80 only rewrites true.
        var isBatterySufficient = batteryLevel >= this.batterySufficientForDFULevel;
        // The first reading for a device only stores the flag, since there is no earlier value to
        // compare.
        if (batteryDataCollection.TryGetValue(deviceId, out var previousValue) && this.HasBatteryReadinessChanged(batteryLevel.Value, previousValue, deviceId))
        {
            batteryDataCollection[deviceId] = isBatterySufficient;
            this.TryStartDfuCheckNow(deviceId);
        }
        else
        {
            batteryDataCollection[deviceId] = isBatterySufficient;
        }
    }

    private bool HasBatteryReadinessChanged(long batteryLevel, bool previousValue, string deviceId)
    {
        // True when the level crosses the threshold in either direction compared with the stored
        // flag.
        return this.BatteryNoLongerSufficient(batteryLevel, previousValue) || this.BatterySufficientAgain(batteryLevel, previousValue);
    }

    private bool BatteryNoLongerSufficient(long batteryLevel, bool previousValue)
    {
        return batteryLevel <= this.batteryInsufficientForDFULevel && previousValue;
    }

    private bool BatterySufficientAgain(long batteryLevel, bool previousValue)
    {
        return batteryLevel >= this.batterySufficientForDFULevel && !previousValue;
    }

    /// <summary>
    /// Updates device setting metadata if needed or adds new ones.
    /// </summary>
    /// <param name="metadata">Metadata setting.</param>
    public void UpdateDeviceSettingsMetadata(DeviceSettingsMetadataRead metadata)
    {
        // The whole metadata event replaces any earlier one for the device.
        if (this.deviceSettingMetadata.ContainsKey(metadata.DeviceId))
        {
            this.deviceSettingMetadata[metadata.DeviceId] = metadata;
        }
        else
        {
            this.deviceSettingMetadata.TryAdd(metadata.DeviceId, metadata);
        }
    }
    #endregion

    #region DFU requirements

    /// <summary>
    /// Each pass looks up the entry, waits until its next check time, validates requirements,
    /// publishes the requirement statuses, then queries firmware and publishes again. Other
    /// exceptions are logged and the loop goes on; it ends on shutdown, on a missing entry, on
    /// failed requirements or on cancellation inside the requirement checks.
    /// </summary>
    private async Task CheckAutomaticNewerFirmwareUpdateAsync(DeviceData deviceData)
    {
        while (!this.gracefulShutdownToken.IsCancellationRequested)
        {
            var statuses = new List<DFUWarning>();

            try
            {
                // The entry is read afresh on each pass so updated device data and removal on
                // detach take effect.
                if (!this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.TryGetValue(deviceData.DeviceId, out var refreshedData))
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                    {
                        this.logger.LogWarning("[" + deviceData.DeviceId + "] Device is not in dictionary anymore, stopping automatic newer DFU mechanism");
                    }

                    break;
                }

                // False means the loop only slept until the check time or a wake-up, so it starts
                // over and re-reads the entry.
                var retryResult = await this.RetryActions(refreshedData.DeviceData.DeviceId);
                if (!retryResult)
                {
                    continue;
                }

                try
                {
                    var resultDfuChecks = await this.CheckDfuRequirements(refreshedData.DeviceData, statuses);
                    if (!resultDfuChecks)
                    {
                        // Unsupported or updating devices, or a shutdown during the in-call wait,
                        // end tracking; removal lets a later attach or update add the device again
                        // and start a new loop.
                        this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.TryRemove(refreshedData.DeviceData.DeviceId, out _);
                        break;
                    }
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // This first publish reports the requirement warnings with the installed version;
                // HandleGetFirmwareVersion publishes a second status with the target version.
                this.subscription.Publish(new DeviceDFUStatusResponse
                {
                    DeviceId = refreshedData.DeviceData.DeviceId,
                    Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(refreshedData.DeviceData.FirmwareVersion),
                    Statuses = statuses.ToImmutableList(),
                });

                await this.HandleGetFirmwareVersion(refreshedData.DeviceData, statuses);

                statuses.Clear();
                refreshedData = null;
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Automatic newer DFU loop exited unexpectedly");
                }
            }
        }
    }

    /// <summary>
    /// This function is checking is requirements for DFU are made.
    /// </summary>
    /// <param name="currentDeviceData">Device data.</param>
    /// <param name="statuses">Statuses List.</param>
    /// <returns>True if the checks completed and automatic checking should go on, otherwise false.</returns>
    public async Task<bool> CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        // Postpone status is added first so it appears in every published list, including those of
        // unsupported and updating devices.
        this.automaticNewerDFUWarningsProcessor.ValidatePostponeStatus(currentDeviceData, statuses, this.DeviceIdDfuPostponesDataPairs);

        // Unsupported devices are dropped from tracking and get a final status with
        // DeviceUnsupported.
        if (!this.automaticNewerDFUWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            this.RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
            statuses.Add(DFUWarning.DeviceUnsupported);

            this.subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion),
                Statuses = statuses.ToImmutableList(),
            });

            return false;
        }

        // While updating, the installed version is published first and then the newest available
        // version with the same warnings, and checking stops; a later attach or update event adds
        // the device again and starts a new loop.
        if (currentDeviceData.State == DeviceState.Updating)
        {
            this.subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion),
                Statuses = statuses.ToImmutableList(),
            });

            var firmwareInfo = await this.firmwareVersionGetter.GetNewestFirmwareVersion(currentDeviceData.LensProductId);

            this.subscription.Publish(new DeviceDFUStatusResponse
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = firmwareInfo.Version,
                Statuses = statuses.ToImmutableList(),
            });

            return false;
        }

        try
        {
            // Awaited so the battery flag dictionaries hold a reading for each battery setting
            // before the processor evaluates them.
            await this.IsBatteryMediumLevelAsync(currentDeviceData.DeviceId);
            var batteryLevels = new BatteryLevelsData
            {
                DeviceLEBatteryLevelAcceptable = this.deviceLEBatteryLevelAcceptable,
                DeviceREBatteryLevelAcceptable = this.deviceREBatteryLevelAcceptable,
                DeviceSBatteryLevelAcceptable = this.deviceSBatteryLevelAcceptable,
            };

            this.automaticNewerDFUWarningsProcessor.CheckBatteryForDevice(currentDeviceData.DeviceId, statuses, batteryLevels);
        }
        catch (TaskCanceledException)
        {
            statuses.Add(DFUWarning.DFUDataBatteryMissing);
        }

        // False only when shutdown cancels the in-call wait.
        if (!await this.IsAnyDeviceInCallAsync(currentDeviceData, statuses))
        {
            return false;
        }

        // When the processor reports true for the collected statuses the device stops being
        // tracked, yet this pass still goes on and publishes; the loop ends on its next pass
        // because the entry is gone.
        if (this.automaticNewerDFUWarningsProcessor.CheckStatuses(currentDeviceData, statuses))
        {
            this.RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
        }

        this.automaticNewerDFUWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        // Other devices the processor marks for a check after an attach are woken now.
        foreach (var deviceId in this.automaticNewerDFUWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Attach))
        {
            this.TryStartDfuCheckNow(deviceId);
        }

        return true;
    }

    /// <summary>
    /// Requests a fresh in-call reading, waits a fixed time for the reply, then hands the
    /// per-device readings and the global call flag to the processor; a reply that arrives late is
    /// only seen on a later pass.
    /// </summary>
    private async Task<bool> IsAnyDeviceInCallAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        this.GetDeviceSetting(currentDeviceData.DeviceId, "Call Status Check InCall");
        try
        {
            await this.taskHelper.Delay(TimeSpan.FromSeconds(this.waitForDeviceSettingDataUpdateInSeconds), this.gracefulShutdownToken);
        }
        catch (TaskCanceledException)
        {
            return false;
        }

        this.automaticNewerDFUWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, this.deviceInCallStatus, this.currentlyInCall);

        return true;
    }

    /// <summary>
    /// Returns null when no in-call reading has ever arrived for the device, and false when
    /// shutdown cancels the wait.
    /// </summary>
    private async Task<bool?> IsDeviceInCallAsync(string deviceId)
    {
        this.GetDeviceSetting(deviceId, "Call Status Check InCall");
        try
        {
            await this.taskHelper.Delay(TimeSpan.FromSeconds(this.waitForDeviceSettingDataUpdateInSeconds), this.gracefulShutdownToken);
        }
        catch (TaskCanceledException)
        {
            return false;
        }

        return !this.deviceInCallStatus.ContainsKey(deviceId) ? null : this.deviceInCallStatus[deviceId];
    }

    /// <summary>
    /// With a stored policy target (UseLatest not null), DFUPolicyExists is added and the version
    /// is compared against either the newest release or the policy's fixed version; without one it
    /// is compared against the newest release. Each path publishes one status whose Version falls
    /// back to the installed version when the target is blank, and errors while fetching are logged
    /// and give false.
    /// </summary>
    private async Task<bool> HandleGetFirmwareVersion(DeviceData deviceData, List<DFUWarning> statuses)
    {
        try
        {
            var currentFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion);

            this.automaticNewerDFUWarningsProcessor.CheckCloudDisabled(deviceData, statuses, this.cloudConnectivityDisabled);

            if (this.DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId) && this.DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest != null)
            {
                if (this.DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId))
                {
                    statuses.Add(DFUWarning.DFUPolicyExists);

                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug("[{DeviceId}] Policies exists", deviceData.DeviceId);
                    }

                    // UseLatest true: compare against the newest release for the product.
                    if (this.DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest == true)
                    {
                        var firmwareInfo = await this.firmwareVersionGetter.GetNewestFirmwareVersion(deviceData.LensProductId);

                        var newestFirmware = VersionsHelper.TrimPrecedingLetterVFromVersionString(firmwareInfo?.Version);
                        try
                        {
                            this.HandleVersionsWithPolicies(deviceData, statuses, currentFirmwareVersion, newestFirmware);
                        }
                        catch (Exception ex)
                        {
                            if (this.logger.IsEnabled(LogLevel.Error))
                            {
                                this.logger.LogError(ex, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}", deviceData.DeviceId, deviceData.FirmwareVersion, firmwareInfo.Version);
                            }

                            statuses.Add(DFUWarning.DfuValidationError);
                        }

                        this.subscription.Publish(new DeviceDFUStatusResponse
                        {
                            DeviceId = deviceData.DeviceId,
                            Version = string.IsNullOrWhiteSpace(firmwareInfo?.Version) ? currentFirmwareVersion : firmwareInfo.Version,
                            ReleaseNoteUrl = firmwareInfo?.ReleaseNotes,
                            Statuses = statuses.ToImmutableList(),
                        });
                    }
                    else
                    {
                        // Fixed target: the version string comes from the policy, and the fetched
                        // info supplies only the release notes.
                        var targetedVersion = this.DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].Version;
                        var firmwareInfo = await this.firmwareVersionGetter.GetFirmwareInfoByVersion(deviceData.LensProductId, targetedVersion);

                        try
                        {
                            this.HandleVersionsWithPolicies(deviceData, statuses, currentFirmwareVersion, targetedVersion);
                        }
                        catch (Exception ex)
                        {
                            if (this.logger.IsEnabled(LogLevel.Error))
                            {
                                this.logger.LogError(ex, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}", deviceData.DeviceId, deviceData.FirmwareVersion, firmwareInfo.Version);
                            }

                            statuses.Add(DFUWarning.DfuValidationError);
                        }

                        this.subscription.Publish(new DeviceDFUStatusResponse
                        {
                            DeviceId = deviceData.DeviceId,
                            Version = string.IsNullOrWhiteSpace(targetedVersion) ? currentFirmwareVersion : targetedVersion,
                            ReleaseNoteUrl = firmwareInfo?.ReleaseNotes,
                            Statuses = statuses.ToImmutableList(),
                        });
                    }
                }
            }
            else
            {
                // No policy target: the same comparison as HandleVersionsWithPolicies, except that
                // an equal version does not reset the postpone count.
                var firmwareInfo = await this.firmwareVersionGetter.GetNewestFirmwareVersion(deviceData.LensProductId);

                var newestFirmware = VersionsHelper.TrimPrecedingLetterVFromVersionString(firmwareInfo?.Version);

                try
                {
                    // A blank newest version means no firmware is known for the product; a
                    // negative comparison means the offered version ranks below the installed one.
                    if (string.IsNullOrWhiteSpace(newestFirmware))
                    {
                        this.automaticNewerDFUWarningsProcessor.HandleFirmwareNotAvailable(deviceData.DeviceId, statuses);
                    }
                    else if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) < 0)
                    {
                        this.automaticNewerDFUWarningsProcessor.HandleTargetedFirmwareLower(deviceData, newestFirmware, statuses);
                    }
                    else if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) == 0)
                    {
                        this.automaticNewerDFUWarningsProcessor.HandleFirmwareVersionEqual(deviceData, newestFirmware, statuses);
                    }
                    else
                    {
                        statuses.Add(DFUWarning.NewerFirmwareAvailable);
                    }
                }
                catch (Exception ex)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(ex, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}", deviceData.DeviceId, deviceData.FirmwareVersion, firmwareInfo.Version);
                    }

                    statuses.Add(DFUWarning.DfuValidationError);
                }

                this.subscription.Publish(new DeviceDFUStatusResponse
                {
                    DeviceId = deviceData.DeviceId,
                    Version = string.IsNullOrWhiteSpace(firmwareInfo?.Version) ? currentFirmwareVersion : firmwareInfo.Version,
                    ReleaseNoteUrl = firmwareInfo?.ReleaseNotes,
                    Statuses = statuses.ToImmutableList(),
                });
            }

            return true;
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(ex, "[{DeviceId}] Error checking for firmware", deviceData.DeviceId);
            }

            return false;
        }
    }

    private async Task<bool> RetryActions(string deviceId)
    {
        // Before the next check time the loop only sleeps; after it, the time is advanced and the
        // check proceeds. A woken device has its time set to now, which is already behind UtcNow
        // here, so it proceeds on the following pass.
        if (this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceId].NextAutomaticDFUCheck >= DateTimeOffset.UtcNow)
        {
            await this.WaitUntilNextTryForNewerDfuAsync(deviceId, this.gracefulShutdownToken);

            return false;
        }

        this.IncreaseNextRetryTimeForNewerDFUCheck(deviceId);

        return true;
    }

    private void HandleVersionsWithPolicies(DeviceData deviceData, List<DFUWarning> statuses, string currentFirmwareVersion, string newestFirmware)
    {
        // Equal versions mean the policy target is installed, so the postpone count is reset as
        // well.
        if (string.IsNullOrWhiteSpace(newestFirmware))
        {
            this.automaticNewerDFUWarningsProcessor.HandleFirmwareNotAvailable(deviceData.DeviceId, statuses);
        }
        else if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) < 0)
        {
            this.automaticNewerDFUWarningsProcessor.HandleTargetedFirmwareLower(deviceData, newestFirmware, statuses);
        }
        else if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) == 0)
        {
            this.automaticNewerDFUWarningsProcessor.HandleFirmwareVersionEqual(deviceData, newestFirmware, statuses);
            this.TryClearPostponeStatusForDevice(deviceData.DeviceId);
        }
        else
        {
            statuses.Add(DFUWarning.NewerFirmwareAvailable);
        }
    }
    #endregion

    /// <summary>
    /// The request is only published; the value arrives later as DeviceSettingValueRead and is
    /// cached by UpdateDeviceSetting, which is why callers wait before reading.
    /// </summary>
    private void GetDeviceSetting(string deviceId, string settingName)
    {
        this.subscription.Publish(new DeviceSettingValueRequested
        {
            DeviceId = deviceId,
            SettingName = settingName,
        });
    }

    private void IncreaseNextRetryTimeForNewerDFUCheck(string deviceId)
    {
        // Advances from the stored time, not from now: a device attached at 10:00 with a
        // 3600-second retry gets 11:00, and one woken at 10:20 has its time set to 10:20 and then
        // gets 11:20.
        this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceId].NextAutomaticDFUCheck = this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceId].NextAutomaticDFUCheck.AddSeconds(this.automaticNewerDFUCheckRetryIntervalInSeconds);
    }

    private async Task WaitUntilNextTryForNewerDfuAsync(string deviceId, CancellationToken cancellationToken)
    {
        try
        {
            // Sleeps at most CheckInterval on the device's retry source; a wake-up through
            // TryStartDfuCheckNow or RemoveDeviceFromNewerDFUCheck arrives as
            // TaskCanceledException.
            await this.taskHelper.Delay(this.CheckInterval, this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs[deviceId].RetryCancellationTokenSource.Token);
        }
        catch (TaskCanceledException)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A cancelled source cannot be reused, so a new one linked to the shutdown token is
            // installed for later wake-ups; a removed device gets none.
            if (this.DeviceDataAndNextTimeForAutomaticDFUCheckPairs.TryGetValue(deviceId, out var deviceData))
            {
                deviceData.RetryCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            return;
        }
    }
    #endregion

    /// <summary>
    /// Use-latest requests ask for the newest firmware with a daily recheck, while targeted
    /// requests carry the policy's version and archive URL; each request gets a new id and is
    /// marked as policy-requested and due now.
    /// </summary>
    private void ScheduleDfu(bool useLatest, string deviceId, string version = "", string archiveUrl = "")
    {
        if (useLatest)
        {
            this.subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.UseLatest,
                DeviceId = deviceId,
                PolicyRequested = true,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = true,
            });
        }
        else
        {
            this.subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.Targeted,
                DeviceId = deviceId,
                FirmwareVersion = version,
                FirmwareUrl = archiveUrl,
                PolicyRequested = true,
                IsTimeToExecuteDfu = true,
            });
        }
    }
}
