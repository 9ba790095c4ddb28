/*
 * Works out, for each attached device, whether newer firmware (DFU) is available and whether an
 * update may run now, and publishes the result as DeviceDFUStatusResponse messages that carry
 * DFUWarning lists. Device events keep DfuAvailabilityDevicesData current, and a change starts a
 * per-device worker that repeats CheckDfuAvailabilityAsync until the stored data stops changing.
 * Each check collects warnings for support, battery, call state and postpone state. Unless cloud
 * connectivity is disabled, it then waits for the device's policy and compares the firmware
 * against the policy target or the newest available version. Policy and postpone events maintain a
 * persisted per-device postpone record. When a postpone limit is passed or a policy asks for a
 * silent update, ScheduleDfuRequested is published. Battery sufficiency and in-call state arrive
 * as events and are cached in dictionaries that every check reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Wrappers;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuValidation
{
    /// <summary>
    /// Handlers are registered on, and messages published through, the inherited `subscription`.
    /// Waits use the inherited `gracefulShutdownToken`, so shutdown turns pending delays into
    /// TaskCanceledException instead of leaving them hanging.
    /// </summary>
    public class DfuAvailabilityBackgroundService : EventHandlingBackgroundService
    {
        private const string ServiceName = "DfuAvailabilityBackgroundService";
        /// <summary>
        /// Combined with the device id to label the wait in AwaitForPoliciesAsync, so each device's
        /// policy wait gets its own name.
        /// </summary>
        private const string PolicyReceivedEventName = "Policy received";

        /// <summary>
        /// Length of one postpone window. The same value also sets the delay before
        /// RecheckAfterPostponeFinishes re-runs a check.
        /// </summary>
        private readonly double postponeDfuInHours;
        private readonly IDfuAvailabilityWarningsProcessor dfuAvailabilityWarningsProcessor;
        private readonly IOptions<DfuOptions> dfuOptions;
        private readonly IOptions<ServiceOptions> serviceOptions; 
        private readonly IObjectDatabase database;
        private readonly ITaskHelper taskHelper;
        private readonly IServiceProvider serviceProvider;
        private readonly DfuExecution.IFirmwareVersionGetter firmwareVersionGetter;
        private readonly double waitForDeviceSettingDataUpdateInSeconds;
        /// <summary>
        /// Directory handed to the object database together with postponeDFUKeyName, both when
        /// loading in the constructor and on every save.
        /// </summary>
        private readonly string databaseKeyDirectory;

        /// <summary>
        /// True while the desktop UI client is registered. It is only read or written inside lock
        /// (ldRegistrationActions), so an attach never sees it change halfway through an
        /// overdue-postpone scan.
        /// </summary>
        private bool ldRunning;
        /// <summary>
        /// Set by HandleApplicationRegistered in the desktop flavor and cleared nowhere here. The
        /// policy branch of HandleGetFirmwareVersionAsync throws while it is false.
        /// </summary>
        private bool ld2ConnectedIot;
        /// <summary>
        /// Global in-call flag from InCallUpdated, passed to every CheckDeviceInCall call alongside
        /// the per-device values.
        /// </summary>
        private bool currentlyInCall;
        private readonly bool cloudConnectivityDisabled;
        /// <summary>
        /// Per-device in-call value taken from the "Call Status Check InCall" setting; see
        /// UpdateDeviceSetting.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> deviceInCallStatus = new();

        /// <summary>
        /// Postpone record per device id. It is loaded from the database in the constructor, and
        /// mutations are normally followed by TrySavePostponeDFUData, which rewrites the whole
        /// dictionary.
        /// </summary>
        private ConcurrentDictionary<string, PostponeUpdateData> DeviceIdDfuPostponesDataPairs { get; set; }
        /// <summary>
        /// Latest battery sufficiency per device. CheckBatteryAsync keeps polling until a device
        /// has an entry, so checks stall until the first DfuBatterySufficiencyChanged for that
        /// device.
        /// </summary>
        private ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; set; } = new();
        private readonly string postponeDFUKeyName = "PostponeDFUData";

        private readonly LDRegistrationLock ldRegistrationActions = new LDRegistrationLock();

        /// <summary>
        /// Per-device flag that is true while CheckDfuAvailabilityAsync is running. It is tested
        /// and set only inside checkingForCurrentlyRunningVersionLock, and reset in that method's
        /// finally.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> deviceIdCurrentlyRunningCheckForVersion = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Policy gate per device. The worker adds an unset event with TryAdd, so an existing
        /// event, already set or not, is kept. TrySetPolicyReceivedForDevice sets it, and
        /// AwaitForPoliciesAsync waits on it.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Threading.ManualResetEventSlim> deviceIdPolicyReceived = new();

        /// <summary>
        /// Devices that take part in availability checks, holding the latest snapshot of each.
        /// Removing an entry ends that device's worker at its next loop and makes
        /// TryStartDfuCheckNow ignore the device.
        /// </summary>
        private ConcurrentDictionary<string, DeviceData> DfuAvailabilityDevicesData { get; set; } = new();
        /// <summary>
        /// Last FirmwareUpdateRequestChanged data per device, including messages this class
        /// publishes itself when a newer version is found.
        /// </summary>
        public ConcurrentDictionary<string, FirmwareUpdateRequestedData> DeviceIdToFirmwareUpdateDataPairs { get; private set; } = new();
        /// <summary>
        /// Holds a device id while a RunDfuCheckWorker loop is active for it. TryAdd failing means
        /// a worker already exists, which keeps it to one worker per device.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> dfuWorkerState = new();
        /// <summary>
        /// Serializes storing a new snapshot and deciding whether a check is needed in
        /// TryAddDeviceToNewerDfuCheck against the worker's decision to exit, so an update arriving
        /// mid-check is seen by the running worker.
        /// </summary>
        private readonly object dfuCheckLock = new();
        private readonly object checkingForCurrentlyRunningVersionLock = new();

        public DfuAvailabilityBackgroundService(
            ILogger<DfuAvailabilityBackgroundService> logger,
            IOptions<ConstantsOptions> constantsOptions,
            IOptions<DfuOptions> dfuOptions, 
            IOptions<LensOptions> lensOptions,
            IOptions<ServiceOptions> serviceOptions,
            IBus eventBus,
            DfuExecution.IFirmwareVersionGetter newestFirmwareVersionGetter,
            IDfuAvailabilityWarningsProcessor automaticNewerDFUWarningsProcessor,
            IObjectDatabase objectDatabase,
            ITaskHelper taskHelper,
            IServiceProvider serviceProvider) : base(logger, ServiceName, eventBus, ShutdownTimeouts.DefaultBackgroundService)
        {
            // The two RegisterNonBlocking entries take the Task-returning handlers; all other
            // handlers are registered with RegisterBlocking.
            subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
                .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingEvent)
                .RegisterNonBlocking<GetAvailableNewerDFURequest>(HandleGetAvailableNewerDFUAsync)
                .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
                .RegisterBlocking<PostponeDFURequested>(HandlePostponedDFURequested)
                .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
                .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
                .RegisterBlocking<ClientUnregistered>(HandleClientUnregistered)
                .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
                .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged)
                .RegisterBlocking<FirmwareUpdateRequestChanged>(HandleFirmwareUpdateRequestChanged)
                .RegisterBlocking<DfuStepSucceeded>(HandleDfuStepSucceededAsync)
                .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationRegistered)
                .RegisterBlocking<FirmwareUpdateRequestChanged>(HandleFirmwareUpdateRequestChanged)
                .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged)
                ;


            // Postpone data lives in the service's program-data path, so it survives restarts.
            databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;

            firmwareVersionGetter = newestFirmwareVersionGetter;

            this.logger = logger;
            this.dfuOptions = dfuOptions;
            this.serviceOptions = serviceOptions;
            database = objectDatabase;
            this.taskHelper = taskHelper;
            this.serviceProvider = serviceProvider;
            dfuAvailabilityWarningsProcessor = automaticNewerDFUWarningsProcessor;

            postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
            waitForDeviceSettingDataUpdateInSeconds = dfuOptions.Value.WaitForDeviceSettingDataUpdateInSeconds;
            cloudConnectivityDisabled = lensOptions.Value.DisableCloudConnectivity;

            // On first run, or when nothing is stored, the database yields null and the service
            // starts with an empty postpone map.
            DeviceIdDfuPostponesDataPairs = database.Read<ConcurrentDictionary<string, PostponeUpdateData>>(postponeDFUKeyName, databaseKeyDirectory) ?? new();
        }

        /// <summary>
        /// Stores the device's latest sufficiency, which also releases any CheckBatteryAsync loop
        /// polling for it, then asks for a fresh check.
        /// </summary>
        private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
        {
            // Update when the entry exists, add when it does not; either way the newest Sufficient
            // value ends up stored.
            if (DeviceIdDfuBatterySufficiencyPairs.ContainsKey(changed.DeviceId))
            {
                DeviceIdDfuBatterySufficiencyPairs[changed.DeviceId] = changed.Sufficient;
            }
            else
            {
                DeviceIdDfuBatterySufficiencyPairs.TryAdd(changed.DeviceId, changed.Sufficient);
            }

            // Does nothing for devices that are not in DfuAvailabilityDevicesData.
            TryStartDfuCheckNow(changed.DeviceId);
        }

        /// <summary>
        /// Reacts only in the desktop configuration flavor and only to the client named "Lens
        /// Desktop UI"; every other unregistration is ignored.
        /// </summary>
        private void HandleClientUnregistered(ClientUnregistered unregistered)
        {
            if (serviceOptions.Value.ConfigurationFlavor != ConfigurationFlavor.LensDesktop)
            {
                return;
            }
            if (unregistered.Name != "Lens Desktop UI")
            {
                return;
            }
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Client unregistered.");
            }
            // Uses the same lock as HandleClientRegistered and HandleDeviceAttachedEvent so the
            // flag and the overdue scan stay consistent with each other.
            lock (ldRegistrationActions)
            {
                ldRunning = false;
            }
        }

        /// <summary>
        /// Marks that the application device registered in the desktop flavor. The policy branch of
        /// HandleGetFirmwareVersionAsync needs this before it proceeds.
        /// </summary>
        private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
        {
            if (serviceOptions.Value.ConfigurationFlavor == ConfigurationFlavor.LensDesktop)
            {
                ld2ConnectedIot = true;
            }
        }

        /// <summary>
        /// When the desktop UI client registers, the flag is set and postpones that already expired
        /// are handled immediately, both under ldRegistrationActions.
        /// </summary>
        public void HandleClientRegistered(ClientRegistered registered)
        {
            if (serviceOptions.Value.ConfigurationFlavor != ConfigurationFlavor.LensDesktop)
            {
                return;
            }
            if (registered.Name != "Lens Desktop UI")
            {
                return;
            }
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Client registered. Addressing any expired postpone DFUs.");
            }
            lock (ldRegistrationActions)
            {
                ldRunning = true;
                ExecuteDfuForOverduePostponeDevices();
            }
        }

        /// <summary>
        /// Schedules updates for tracked devices that used up their allowed postpones and whose
        /// last postpone window has ended. Selection runs on the caller's thread; checks and
        /// scheduling happen on a background task.
        /// </summary>
        private void ExecuteDfuForOverduePostponeDevices()
        {
            // A record qualifies when it has a limit (not -1), its count has reached that limit,
            // and its window end is in the past. Example: Allowed 3, Number 3, window ended an
            // hour ago, so it qualifies. A null window end makes the lifted <= false, so such
            // records never qualify.
            List<KeyValuePair<string, PostponeUpdateData>> devicesPostponeDataForDfu = DeviceIdDfuPostponesDataPairs.Where(x =>
                x.Value.AllowedNumberOfPostpones != -1
                && x.Value.AllowedNumberOfPostpones <= x.Value.NumberOfPostpones
                && x.Value.DateWhenPostponeFinishes <= DateTime.UtcNow
            ).ToList();

            List<string> devicesIdsForDfu = devicesPostponeDataForDfu.Select(x => x.Key).ToList();

            // Only devices currently tracked are considered; a qualifying record for an absent
            // device is left untouched.
            List<DeviceData> devicesDataForDfu = DfuAvailabilityDevicesData.Where(x => devicesIdsForDfu.Contains(x.Key)).Select(x => x.Value).ToList();

            if (devicesDataForDfu.Count == 0)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("No device with expired postpone DFU.");
                }
                return;
            }

            // Fire-and-forget background task that handles devices one after another, so one
            // device's battery wait delays the ones after it.
            Task.Run(async () =>
            {
                foreach (DeviceData currentDeviceData in devicesDataForDfu)
                {
                    // Fresh warning list per device, so warnings from one device never block
                    // another.
                    List<DFUWarning> listOfStatusesForCurrentDevice = new List<DFUWarning>();

                    // Adds warnings only. Unlike CheckDfuRequirements, it never removes the device
                    // from tracking.
                    await CheckDfuRequirementsForOverduePostponeDevices(currentDeviceData, listOfStatusesForCurrentDevice);

                    // Scheduling is skipped when any collected warning is one of
                    // DFUWarningUtilities.WarningsBlockingDFU.
                    if (!listOfStatusesForCurrentDevice.Intersect(DFUWarningUtilities.WarningsBlockingDFU).Any())
                    {
                        PostponeUpdateData currentDevicePostponeData = devicesPostponeDataForDfu.FirstOrDefault(x => x.Key == currentDeviceData.DeviceId).Value;

                        if (currentDevicePostponeData is not null)
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"Device reached postpone limit. Scheduling DFU for:" +
                                $" deviceId={currentDeviceData.DeviceId}, version={currentDeviceData.DeviceId}");
                            }

                            // A record with UseLatest null is treated as true, which requests the
                            // newest available firmware instead of the record's explicit version.
                            if (await TryScheduleDfu(currentDevicePostponeData.UseLatest ?? true, currentDeviceData.DeviceId, version: currentDevicePostponeData.Version, archiveUrl: currentDevicePostponeData.ArchiveUrl))
                            {
                                // The count is reset only when TryScheduleDfu returned true,
                                // meaning battery was sufficient. The reset is then persisted so
                                // the device is not selected again.
                                DeviceIdDfuPostponesDataPairs[currentDeviceData.DeviceId].NumberOfPostpones = 0;
                                TrySavePostponeDFUData();
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stores the new global in-call state, then refreshes every tracked device in the
        /// background.
        /// </summary>
        private void HandleInCallUpdated(InCallUpdated updated)
        {
            currentlyInCall = updated.IsInCall;

            // Enumerating a ConcurrentDictionary while other threads change it is allowed;
            // TryGetValue then re-reads the current snapshot for each key.
            foreach (var (key, _) in DfuAvailabilityDevicesData)
            {
                if (DfuAvailabilityDevicesData.TryGetValue(key, out DeviceData deviceData))
                {
                    Task.Run(async () =>
                    {
                        await UpdateDeviceCallStatusAsync(currentlyInCall, deviceData);
                    });
                }
            }
        }

        /// <summary>
        /// Publishes a quick status that contains only the call-related warnings. The finally
        /// always runs a full CheckDfuAvailabilityAsync, even after an error or when the device is
        /// gone, and that method stops by itself for untracked devices.
        /// </summary>
        private async Task UpdateDeviceCallStatusAsync(bool isInCall, DeviceData deviceData)
        {
            try
            {
                var listOfStatuses = new List<DFUWarning>();
                // Uses the stored snapshot instead of the one passed in, so a newer update is
                // reflected.
                if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var currentDeviceData))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("[" + deviceData.DeviceId + "] Device is not in dictionary anymore, stopping call status mechanism");
                    }
                    return;
                }
                // The global currentlyInCall field is passed here, not the isInCall argument.
                dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, listOfStatuses, deviceInCallStatus, currentlyInCall);
                subscription.Publish(new DeviceDFUStatusResponse
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                    Statuses = listOfStatuses.ToImmutableList()
                });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Call Status availability mechanism exited unexpectedly.");
                }
            }
            finally
            {
                await CheckDfuAvailabilityAsync(deviceData);
            }
        }

        /// <summary>
        /// DfuStatusNew resets the device's postpone count. Three statuses end quietly; every other
        /// status is logged as a failed DFU.
        /// </summary>
        private void HandleDfuStatusChanged(DfuStatusChanged changed)
        {
            if (changed.ScheduleStatus == DfuStatus.DfuStatusNew)
            {
                TryClearPostponeStatusForDevice(changed.DeviceId);
                return;
            }

            if (changed.ScheduleStatus is DfuStatus.DfuStatusIrelandNotAvailable
                or DfuStatus.DfuStatusDecline
                or DfuStatus.DfuStatusWaitAutoRetry)
            {
                return;
            }

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"DFU failed: deviceId='{changed.DeviceId}', ScheduleStatus='{changed.ScheduleStatus}'");
            }
        }

        /// <summary>
        /// Resets only NumberOfPostpones; the limit, window end and target stay. Without a record
        /// it neither changes nor saves anything.
        /// </summary>
        private void TryClearPostponeStatusForDevice(string deviceId)
        {
            if (!DeviceIdDfuPostponesDataPairs.TryGetValue(deviceId, out PostponeUpdateData devicePostponeData))
            {
                return;
            }

            devicePostponeData.NumberOfPostpones = 0;
            TrySavePostponeDFUData();
        }

        /// <summary>
        /// Writes the entire postpone map under one key, so each call stores every device's record,
        /// not only the changed one.
        /// </summary>
        private void TrySavePostponeDFUData()
        {
            database.Save(DeviceIdDfuPostponesDataPairs, postponeDFUKeyName, databaseKeyDirectory);
        }

        /// <summary>
        /// Caches and tracks the device first, so the overdue scan that follows can find it in
        /// DfuAvailabilityDevicesData.
        /// </summary>
        public void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
        {
            AttachOrUpdateDevice(deviceAttached.Properties);
            lock (ldRegistrationActions)
            {
                if (ldRunning)
                {
                    ExecuteDfuForOverduePostponeDevices();
                }
            }
        }

        /// <summary>
        /// Overload for callers that only need the decision.
        /// </summary>
        private bool IsDfuCheckNeeded(DeviceData deviceData)
        {
            return IsDfuCheckNeeded(deviceData, out _);
        }

        /// <summary>
        /// Returns true for a device not yet stored. For a stored device it returns true when the
        /// firmware version string differs exactly or the earbud state differs. Example: stored
        /// "1.2" with incoming "1.2" and the same earbuds gives false; incoming "1.3" gives true.
        /// </summary>
        private bool IsDfuCheckNeeded(DeviceData deviceData, out DeviceData? existingDevice)
        {
            if (DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var existingData))
            {
                existingDevice = existingData;
                bool firmwareVersionUpdated = deviceData.FirmwareVersion != existingData.FirmwareVersion;
                
                return !IsSameMultiComponentState(deviceData.MultiComponentState, existingData.MultiComponentState) || firmwareVersionUpdated;
            }

            existingDevice = null;
            return true;
        }

        /// <summary>
        /// The need is computed before AttachOrUpdateDevice stores the new properties; after
        /// storing, the comparison would always find them equal.
        /// </summary>
        public void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
        {
            bool dfuCheckNeeded = IsDfuCheckNeeded(deviceUpdated.Properties, out var existingDevice);
            AttachOrUpdateDevice(deviceUpdated.Properties);

            if (dfuCheckNeeded)
            {
                // If a worker is already running for the device, the new one returns at once, and
                // the running one sees the change when it compares snapshots.
                TryStartDfuCheckNow(deviceUpdated.Properties.DeviceId);
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{DeviceId}] Device updated, MultiComponentState is: {MultiComponentState}, existing firmware version: {ExistingFirmwareVersion}, updated firmware version: {FirmwareVersion}", deviceUpdated.Properties.DeviceId, deviceUpdated.Properties.MultiComponentState, existingDevice?.FirmwareVersion, deviceUpdated.Properties.FirmwareVersion);
                }
            }
        }
        
        /// <summary>
        /// Two nulls count as equal and a single null as different; otherwise only LeftEarbud and
        /// RightEarbud are compared.
        /// </summary>
        private bool IsSameMultiComponentState(MultiComponentState? first, MultiComponentState? second)
        {
            if (first == null && second == null)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            return first.LeftEarbud == second.LeftEarbud && first.RightEarbud == second.RightEarbud;
        }

        /// <summary>
        /// Each enumerated device goes through the same path as an attach, without the
        /// overdue-postpone scan.
        /// </summary>
        public void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            foreach (var deviceData in devicesEnumerated.DevicesProperties)
            {
                AttachOrUpdateDevice(deviceData);
            }
        }

        /// <summary>
        /// Removes the device from the processor cache and from tracking, then re-checks whichever
        /// devices the processor lists for a Detach action.
        /// </summary>
        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            dfuAvailabilityWarningsProcessor.RemoveDeviceFromCache(deviceDetached.Properties);

            RemoveDeviceFromNewerDFUCheck(deviceDetached.Properties.DeviceId);

            foreach (string deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Detach))
            {
                TryStartDfuCheckNow(deviceId);
            }
        }

        /// <summary>
        /// The processor cache always receives the device; TryAddDeviceToNewerDfuCheck then decides
        /// whether it is tracked.
        /// </summary>
        private void AttachOrUpdateDevice(DeviceData deviceData)
        {
            dfuAvailabilityWarningsProcessor.AddDeviceToCache(deviceData);
            TryAddDeviceToNewerDfuCheck(deviceData);
        }

        /// <summary>
        /// Moves the check start onto the thread pool; untracked device ids are ignored by
        /// TryStartDfuCheckNow.
        /// </summary>
        private async Task HandleGetAvailableNewerDFUAsync(GetAvailableNewerDFURequest newerDfuRequest)
        {
            await Task.Run(() =>
            {
                TryStartDfuCheckNow(newerDfuRequest.DeviceId);
            });
        }

        private void HandleDeviceSettingEvent(DeviceSettingValueRead device)
        {
            UpdateDeviceSetting(device.DeviceId, device.Setting);
        }

        /// <summary>
        /// Requires the device key to exist, because the indexer throws otherwise;
        /// HandleFirmwareUpdateRequestChanged checks for it first. Fields are overwritten on the
        /// existing object.
        /// </summary>
        private void HandleFirmwareUpdateRequestUpdated(FirmwareUpdateRequestChanged firmwareInfo)
        {
            DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].Version = firmwareInfo.Version;
            DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].ArchiveUrl = firmwareInfo.ArchiveUrl;
            DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].SteppedVersionsList = firmwareInfo.SteppedVersionsList;
            DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].IsExplicitVersion = firmwareInfo.IsExplicitTarget;
        }

        /// <summary>
        /// Upsert: update the stored object in place when present, otherwise add a new one built
        /// from the message.
        /// </summary>
        private void HandleFirmwareUpdateRequestChanged(FirmwareUpdateRequestChanged firmwareInfo)
        {
            if (DeviceIdToFirmwareUpdateDataPairs.ContainsKey(firmwareInfo.DeviceId))
            {
                HandleFirmwareUpdateRequestUpdated(firmwareInfo);
            }
            else
            {
                DeviceIdToFirmwareUpdateDataPairs.TryAdd(firmwareInfo.DeviceId, new FirmwareUpdateRequestedData
                {
                    Version = firmwareInfo.Version,
                    ArchiveUrl = firmwareInfo.ArchiveUrl,
                    SteppedVersionsList = firmwareInfo.SteppedVersionsList,
                    IsExplicitVersion = firmwareInfo.IsExplicitTarget
                });
            }
        }

        /// <summary>
        /// Handles a user postpone. For an existing record it increments the count, and if a
        /// positive limit is now exceeded it schedules the update instead of starting a new window.
        /// Example: Allowed 2, count 2 becomes 3, which is over 2, so DFU is scheduled; count 1
        /// becomes 2, so the window is extended.
        /// </summary>
        private void HandlePostponedDFURequested(PostponeDFURequested requested)
        {
            if (DeviceIdDfuPostponesDataPairs.TryGetValue(requested.DeviceId, out PostponeUpdateData value))
            {
                // The indexer and value refer to the same record object, so the check below sees
                // the incremented count.
                DeviceIdDfuPostponesDataPairs[requested.DeviceId].NumberOfPostpones++;

                // -1 means no limit and 0 is excluded here, so only a positive limit can force an
                // update on this path.
                if (value.AllowedNumberOfPostpones != -1 && value.AllowedNumberOfPostpones != 0 && value.NumberOfPostpones > value.AllowedNumberOfPostpones)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("[" + requested.DeviceId + "] Postpone request failed, limit reached, scheduling DFU");
                    }

                    // Runs in the background because TryScheduleDfu may wait for battery data.
                    // Returns right away, so this path neither saves nor starts a check.
                    Task.Run(async () => await TryScheduleDfu(value.UseLatest ?? true, requested.DeviceId, value.Version, value.ArchiveUrl));
                    return;
                }

                // Window end is now plus postponeDfuInHours; for 24 hours that is the same UTC
                // time the next day.
                DeviceIdDfuPostponesDataPairs[requested.DeviceId].DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(postponeDfuInHours);

                RecheckAfterPostponeFinishes(requested);
            }
            else
            {
                // First postpone for a device with no policy record: count 1, window started,
                // UseLatest null. The limit keeps the type's default value.
                DeviceIdDfuPostponesDataPairs.TryAdd(requested.DeviceId, new PostponeUpdateData
                {
                    NumberOfPostpones = 1,
                    DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(postponeDfuInHours),
                    UseLatest = null,
                });

                RecheckAfterPostponeFinishes(requested);
            }

            TrySavePostponeDFUData();
            TryStartDfuCheckNow(requested.DeviceId);
        }

        /// <summary>
        /// Re-checks once the window is over. Each postpone starts its own timer, so earlier timers
        /// still fire.
        /// </summary>
        private void RecheckAfterPostponeFinishes(PostponeDFURequested requested)
        {
            Task.Run(async () =>
            {
                // The extra second puts the re-check after DateWhenPostponeFinishes has passed.
                // Example: 24 hours gives a delay of 24h 0m 1s.
                int delayBecauseOfPostponeLimit = 1;
                TimeSpan delay = TimeSpan.FromHours(postponeDfuInHours);
                delay = delay.Add(TimeSpan.FromSeconds(delayBecauseOfPostponeLimit));

                // If shutdown cancels the delay, the task ends with the exception and no check is
                // started.
                await taskHelper.Delay(delay, gracefulShutdownToken);
                TryStartDfuCheckNow(requested.DeviceId);
            });
        }

        /// <summary>
        /// Starts the worker only for tracked devices. The worker is not awaited, so its first part
        /// runs on the caller's thread up to its first pending await.
        /// </summary>
        private void TryStartDfuCheckNow(string deviceId)
        {
            if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out _))
            {
                RunDfuCheckWorker(deviceId);
            }
        }

        /// <summary>
        /// Applies a postpone policy for a device. It updates or creates the persisted record,
        /// schedules an update when the stored count already exceeds the new limit, releases any
        /// check waiting for the policy, publishes the limit as a software setting, and may
        /// schedule a silent update.
        /// </summary>
        private async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
        {
            // Policies events published by LD have same device id as application device.
            if (postponeDfuRequested.DeviceId == postponeDfuRequested.ApplicationDeviceId)
            {
                return;
            }

            if (DeviceIdDfuPostponesDataPairs.TryGetValue(postponeDfuRequested.DeviceId, out var currentPolicy))
            {
                // Might receive same policy multiple times during check after branch switch, second update could
                // work against automatic DFU, it's better to ignore them instead.
                if (IsSamePolicy(postponeDfuRequested, currentPolicy))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Received same policy for device {DeviceId}, ignoring", postponeDfuRequested.DeviceId);
                    }
                    return;
                }

                // Unlimited policy: the record is updated and a check started, and the method
                // returns before the policy-received signal and before silent scheduling.
                if (postponeDfuRequested.AllowUpdatePostponeTimes == -1)
                {       
                    UpdatePostponeData(postponeDfuRequested);
                    TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
                    subscription.Publish(new DeviceSoftwareSettingsUpdated
                    {
                        AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString(),
                        DeviceId = postponeDfuRequested.LensDeviceId,
                    });
                    return;
                }

                // Captures the postpone count before UpdatePostponeData can reset it, so a policy
                // that lowers the limit below past postpones still triggers. Example: count 4, new
                // limit 3, so DFU is scheduled; with a new limit of 0 this branch skips and
                // TryScheduleSilentDfuAsync handles it.
                int firmwareVersion = currentPolicy.NumberOfPostpones;

                UpdatePostponeData(postponeDfuRequested);

                if (firmwareVersion > postponeDfuRequested.AllowUpdatePostponeTimes && postponeDfuRequested.AllowUpdatePostponeTimes != 0)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("[" + postponeDfuRequested.DeviceId + "] Postpone limit already reached when policy arrived, scheduling DFU");
                    }
                    await TryScheduleDfu(postponeDfuRequested.UseLatest ?? true, postponeDfuRequested.DeviceId, postponeDfuRequested.Version, postponeDfuRequested.ArchiveUrl);
                }

                // Releases AwaitForPoliciesAsync for this device, or pre-sets the gate if no check
                // has created one yet.
                TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
            }
            else
            {
                // First policy for the device: count 0 and no window, with the policy's limit and
                // target. It is saved, signalled and checked straight away.
                DeviceIdDfuPostponesDataPairs.TryAdd(postponeDfuRequested.DeviceId, new PostponeUpdateData
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = null,
                    AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes,
                    UseLatest = postponeDfuRequested.UseLatest,
                    Version = postponeDfuRequested.Version,
                    ArchiveUrl = postponeDfuRequested.ArchiveUrl
                });
                TrySavePostponeDFUData();
                TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
                TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
            }

            // Publishes the limit as text, for example -1 becomes "-1".
            subscription.Publish(new DeviceSoftwareSettingsUpdated
            {
                AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString(),
                DeviceId = postponeDfuRequested.LensDeviceId,
            });

            await TryScheduleSilentDfuAsync(postponeDfuRequested);
        }

        /// <summary>
        /// Five fields decide sameness; the postpone count and window are not compared.
        /// </summary>
        private bool IsSamePolicy(PoliciesUpdatePostponeChanged incomingPolicy, PostponeUpdateData currentPolicy)
        {
            return currentPolicy.ReleaseNotesUrl == incomingPolicy.ReleaseNotesUrl &&
                   currentPolicy.UseLatest == incomingPolicy.UseLatest &&
                   currentPolicy.AllowedNumberOfPostpones == incomingPolicy.AllowUpdatePostponeTimes &&
                   currentPolicy.ArchiveUrl == incomingPolicy.ArchiveUrl &&
                   currentPolicy.Version == incomingPolicy.Version;
        }

        /// <summary>
        /// Schedules an update at once when the policy allows zero postpones (a silent update) or
        /// the device's LensDeviceId matches one fixed id, compared ignoring case. A target that
        /// matches the device's current firmware is skipped. UseLatest true requests the newest
        /// available; otherwise an explicit version is required. Battery must be sufficient.
        /// </summary>
        private async Task TryScheduleSilentDfuAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
        {
            bool isSilentUpdate = postponeDfuRequested.AllowUpdatePostponeTimes == 0;
            bool isDebugDevice = postponeDfuRequested.LensDeviceId.Equals("e2dd76fbc516421588c81c32a941c506", StringComparison.OrdinalIgnoreCase);

            if (isSilentUpdate || isDebugDevice)
            {
                // Matches on either DeviceId or LensDeviceId, because the policy message carries
                // both.
                DeviceData? deviceData = DfuAvailabilityDevicesData.Values
                    .FirstOrDefault(d => d.DeviceId == postponeDfuRequested.DeviceId || d.LensDeviceId == postponeDfuRequested.LensDeviceId);

                if (deviceData == null)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Cannot schedule DFU for device {DeviceId} - device data not found", postponeDfuRequested.DeviceId);
                    }
                    return;
                }

                // Versions are compared only after both pass
                // TrimPrecedingLetterVFromVersionString; a Compare result of 0 means nothing to
                // do.
                if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion))
                {
                    string currentDeviceVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                    string policyVersion = postponeDfuRequested.Version.TrimPrecedingLetterVFromVersionString();

                    if (VersionsHelper.Compare(currentDeviceVersion, policyVersion) == 0)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} - skipping silent DFU scheduling",
                                deviceData.DeviceId, deviceData.FirmwareVersion);
                        }
                        return;
                    }
                }

                if (postponeDfuRequested.UseLatest == true)
                {
                    if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion))
                    {
                        string currentDeviceVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                        string policyVersion = postponeDfuRequested.Version.TrimPrecedingLetterVFromVersionString();

                        if (VersionsHelper.Compare(currentDeviceVersion, policyVersion) == 0)
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation("Device {DeviceId} already has version {CurrentVersion} which is same as {TargetVersion} - skipping silent DFU scheduling",
                                    deviceData.DeviceId, deviceData.FirmwareVersion, postponeDfuRequested.Version);
                            }
                            return;
                        }
                    }
                    else if (string.IsNullOrEmpty(postponeDfuRequested.Version) &&
                             !string.IsNullOrEmpty(deviceData.FirmwareVersion) &&
                             !string.IsNullOrEmpty(deviceData.LensProductId))
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Fetching latest available firmware for device {DeviceId} with LensProductId {LensProductId}",
                                deviceData.DeviceId, deviceData.LensProductId);
                        }

                        try
                        {
                            SteppedFirmwareInfo? latestFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId, string.Empty);

                            if (string.IsNullOrEmpty(latestFirmwareInfo?.Version))
                            {
                                if (logger.IsEnabled(LogLevel.Warning))
                                {
                                    logger.LogWarning("Could not get latest firmware version for device {DeviceId} - aborting silent update", deviceData.DeviceId);
                                }
                                return;
                            }

                            string currentDeviceVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                            string latestVersion = latestFirmwareInfo.Version.TrimPrecedingLetterVFromVersionString();

                            // A non-negative Compare result means the current firmware is treated
                            // as not older than the latest.
                            if (VersionsHelper.Compare(currentDeviceVersion, latestVersion) >= 0)
                            {
                                if (logger.IsEnabled(LogLevel.Information))
                                {
                                    logger.LogInformation("Device {DeviceId} already has the latest firmware version {CurrentVersion} (latest: {LatestVersion}) - skipping silent DFU scheduling",
                                        deviceData.DeviceId, deviceData.FirmwareVersion, latestFirmwareInfo.Version);
                                }
                                return;
                            }

                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation("Device {DeviceId} has firmware version {CurrentVersion}, latest available is {LatestVersion} - will schedule update",
                                    deviceData.DeviceId, deviceData.FirmwareVersion, latestFirmwareInfo.Version);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError(ex, "Error checking latest firmware version for device {DeviceId} - proceeding with update as fallback", deviceData.DeviceId);
                            }
                        }
                    }

                    string message = isSilentUpdate ?
                        $"Scheduling silent DFU to newest available firmware for device {postponeDfuRequested.DeviceId}" :
                        $"Scheduling DFU to newest available firmware for device {postponeDfuRequested.DeviceId}";

                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug(message);
                    }

                    // The throwaway list only takes the battery warning; the bool alone decides.
                    // CheckBatteryAsync waits until battery data exists.
                    if (!await CheckBatteryAsync(postponeDfuRequested.DeviceId, new List<DFUWarning> { }))
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("[{DeviceId}] Device has no enough battery, ignoring scheduled DFU", postponeDfuRequested.DeviceId);
                        }
                        return;
                    }

                    // Newest-available request with daily recheck. SilentUpdate is true only when
                    // the limit was 0, not for the fixed-id case.
                    subscription.Publish(new ScheduleDfuRequested()
                    {
                        Id = Guid.NewGuid(),
                        DfuType = DfuExecutionType.DfuExecutionTypeNewestAvailable,
                        DeviceId = postponeDfuRequested.DeviceId,
                        PolicyRequested = true,
                        RecheckEveryDay = true,
                        IsTimeToExecuteDfu = true,
                        SilentUpdate = isSilentUpdate
                    });
                }
                else
                {
                    // Explicit branch, used when UseLatest is false or null; it needs a version
                    // from the policy.
                    string firmwareVersion = postponeDfuRequested.Version;

                    if (string.IsNullOrEmpty(firmwareVersion))
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("Cannot schedule DFU for device {DeviceId} - no firmware version specified", postponeDfuRequested.DeviceId);
                        }
                        return;
                    }

                    string message = isSilentUpdate ?
                        $"Scheduling silent DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}" :
                        $"Scheduling DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}";

                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug(message);
                    }

                    if (!await CheckBatteryAsync(postponeDfuRequested.DeviceId, new List<DFUWarning> { }))
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("[{DeviceId}] Device has no enough battery, ignoring scheduled DFU", postponeDfuRequested.DeviceId);
                        }
                        return;
                    }

                    // Explicit request carrying the policy's version and archive URL;
                    // RecheckEveryDay is not set here.
                    subscription.Publish(new ScheduleDfuRequested()
                    {
                        Id = Guid.NewGuid(),
                        DfuType = DfuExecutionType.DfuExecutionTypeExplicit,
                        DeviceId = postponeDfuRequested.DeviceId,
                        FirmwareVersion = firmwareVersion,
                        FirmwareUrl = postponeDfuRequested.ArchiveUrl,
                        PolicyRequested = true,
                        IsTimeToExecuteDfu = true,
                        SilentUpdate = isSilentUpdate
                    });
                }
            }
            else
            {
                // Reached for any limit other than 0 on devices not matching the fixed id.
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Not scheduling immediate DFU for device " + postponeDfuRequested.DeviceId + " - policy allows postponing");
                }
            }
        }

        /// <summary>
        /// Sets an existing gate, which releases waiters. Otherwise it creates one already set, so
        /// the worker's later TryAdd keeps it and the first check does not wait.
        /// </summary>
        private void TrySetPolicyReceivedForDevice(string deviceId)
        {
            if (deviceIdPolicyReceived.TryGetValue(deviceId, out var awaitedDevice))
            {
                awaitedDevice.Set();
                return;
            }

            deviceIdPolicyReceived.TryAdd(deviceId, new ManualResetEventSlim(true));
        }

        /// <summary>
        /// Copies the policy into the stored record and saves it. The indexer assumes the record
        /// exists; callers reach this only after TryGetValue found it.
        /// </summary>
        private void UpdatePostponeData(PoliciesUpdatePostponeChanged postponeDfuRequested)
        {
            // When the record's ShouldClearNumberOfPostpones returns true for the incoming
            // UseLatest and Version, count and window are cleared before the new fields are
            // copied.
            if (DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].ShouldClearNumberOfPostpones(
                    postponeDfuRequested.UseLatest, postponeDfuRequested.Version))
            {
                DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].NumberOfPostpones = 0;
                DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].DateWhenPostponeFinishes = null;
            }

            DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes;
            DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].UseLatest = postponeDfuRequested.UseLatest;
            DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].Version = postponeDfuRequested.Version;
            DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].ArchiveUrl = postponeDfuRequested.ArchiveUrl;
            DeviceIdDfuPostponesDataPairs[postponeDfuRequested.DeviceId].ReleaseNotesUrl = postponeDfuRequested.ReleaseNotesUrl;

            TrySavePostponeDFUData();
        }

        /// <summary>
        /// Untracks the device and publishes a status that carries only the device id, with no
        /// version or warnings.
        /// </summary>
        public void RemoveDeviceFromNewerDFUCheck(string deviceId)
        {
            DfuAvailabilityDevicesData.TryRemove(deviceId, out _);

            subscription.Publish(new DeviceDFUStatusResponse 
            {
                DeviceId = deviceId,
            });
        }

        /// <summary>
        /// Off, detached or upgrading devices are not stored, so any earlier snapshot of them
        /// remains in the map.
        /// </summary>
        public void TryAddDeviceToNewerDfuCheck(DeviceData deviceData)
        {
            if (deviceData.State == DeviceState.DeviceStateOff
                || deviceData.Attached == false
                || deviceData.State == DeviceState.DeviceStateUpgrading)
            {
                return;
            }

            // Deciding and storing happen together under dfuCheckLock. The worker then starts
            // synchronously inside the lock; the monitor is reentrant, so the worker taking this
            // lock on the same thread does not block.
            lock (dfuCheckLock)
            {
                // Must run before the store below, because afterwards the stored and new data are
                // identical.
                bool dfuCheckNeeded = IsDfuCheckNeeded(deviceData);

                DfuAvailabilityDevicesData[deviceData.DeviceId] = deviceData;

                if (dfuCheckNeeded)
                {
                    RunDfuCheckWorker(deviceData.DeviceId);
                }
            }
        }

        /// <summary>
        /// One loop per device that runs checks until the snapshot it checked matches the stored
        /// one. Example: a check runs on firmware 1.0 while an update to 1.1 is stored; the late
        /// starter returns at the TryAdd, and this loop sees 1.0 against 1.1 and checks again.
        /// </summary>
        private async Task RunDfuCheckWorker(string deviceId)
        {
            if (!dfuWorkerState.TryAdd(deviceId, true))
            {
                return;
            }

            try
            {
                while (true)
                {
                    // Ends the loop when the device has been untracked, for example after a
                    // detach.
                    if (!DfuAvailabilityDevicesData.TryGetValue(deviceId, out var deviceData))
                        break;

                    // Makes sure a policy gate exists; an existing one, possibly already set, is
                    // kept.
                    deviceIdPolicyReceived.TryAdd(deviceData.DeviceId, new ManualResetEventSlim(false));

                    await CheckDfuAvailabilityAsync(deviceData);

                    lock (dfuCheckLock)
                    {
                        // Compares the snapshot just checked with the stored one, inside the same
                        // lock TryAddDeviceToNewerDfuCheck uses to store.
                        if (!IsDfuCheckNeeded(deviceData))
                        {
                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug("[{DeviceId}] No new data for DFU check, exiting worker", deviceId);
                            }
                            return;
                        }

                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("[{DeviceId}] new data for DFU check, continuing worker", deviceId);
                        }
                    }
                }
            }
            finally
            {
                // Clears the marker on every exit, including exceptions, so a later
                // TryStartDfuCheckNow can start a new worker.
                dfuWorkerState.TryRemove(deviceId, out _);
            }
        }

        /// <summary>
        /// Only the "Call Status Check InCall" setting matters. Its value counts as in-call only
        /// when its string form is exactly "True". A check is started whether or not the value
        /// changed.
        /// </summary>
        public void UpdateDeviceSetting(string deviceId, ValnenexDeviceApi.Setting setting)
        {
            if (setting.Name != "Call Status Check InCall")
            {
                return;
            }

            if (deviceInCallStatus.ContainsKey(deviceId))
            {
                bool previousValue = deviceInCallStatus[deviceId];
                bool currentValue = setting?.Value?.ToString() == "True";
                deviceInCallStatus[deviceId] = currentValue;

                if (previousValue != currentValue && logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{DeviceId}] Call Status Check InCall have changed from {PreviousValue} to {CurrentValue}",
                        deviceId, previousValue, currentValue);
                }

                TryStartDfuCheckNow(deviceId);
            }
            else
            {
                deviceInCallStatus.TryAdd(deviceId, setting?.Value?.ToString() == "True");
                TryStartDfuCheckNow(deviceId);
            }
        }

        /// <summary>
        /// Full availability check for one device: requirements, an initial status, the policy
        /// wait, postpone validation, then the version comparison and the final status. Concurrent
        /// calls for the same device return at once.
        /// </summary>
        private async Task CheckDfuAvailabilityAsync(DeviceData deviceData)
        {
            lock (checkingForCurrentlyRunningVersionLock)
            {
                // The early return happens before the try, so the finally below does not clear the
                // flag owned by the check already running.
                if (IsSoftwareCheckCurrentlyRunningForDevice(deviceData))
                {
                    return;
                }
            }

            List<DFUWarning> statuses = new List<DFUWarning>();
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{DeviceId}] Starting DFU availability check.", deviceData.DeviceId);
                }
                // Re-reads the stored data; the rest of the check uses this newer snapshot, while
                // logs and the finally use the original device id.
                if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var refreshedData))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("[" + deviceData.DeviceId + "] Device is not in dictionary anymore, stopping automatic newer DFU mechanism");
                    }
                    return;
                }
                try
                {
                    // False means the device is unsupported or in the update-available state; both
                    // cases have already published their own status.
                    if (!await CheckDfuRequirements(refreshedData, statuses))
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("[{DeviceId}] DFU requirements check failed, stopping DFU availability check", deviceData.DeviceId);
                        }
                        return;
                    }
                }
                catch (TaskCanceledException)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("[{DeviceId}] DFU availability check was cancelled", deviceData.DeviceId);
                    }
                    return;
                }

                // Interim status with the requirement warnings, published before the possibly long
                // policy wait.
                subscription.Publish(new DeviceDFUStatusResponse 
                {
                    DeviceId = refreshedData.DeviceId,
                    Version = refreshedData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                    Statuses = statuses.ToImmutableList()
                });

                // Without a firmware version no comparison is possible, so the check ends after
                // the interim status.
                if (string.IsNullOrWhiteSpace(refreshedData.FirmwareVersion))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("[{DeviceId}] Firmware version is not available, stopping DFU availability check", deviceData.DeviceId);
                    }
                    statuses.Clear();
                    return;
                }
                if (!await AwaitForPoliciesAsync(deviceData))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("[{DeviceId}] Policies not received, stopping DFU availability check", deviceData.DeviceId);
                    }
                    return;
                }

                // Adds postpone-related warnings from the shared postpone map before the final
                // comparison.
                dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(refreshedData, statuses, DeviceIdDfuPostponesDataPairs);

                await HandleGetFirmwareVersionAsync(refreshedData, statuses);
                statuses.Clear();

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{DeviceId}] Finished DFU availability check", deviceData.DeviceId);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "[{DeviceId}] Dfu availability mechanism exited unexpectedly", deviceData.DeviceId);
                }
            }
            finally
            {
                // Adds the key if it is missing, then always stores false, which allows the next
                // check for this device.
                if (!deviceIdCurrentlyRunningCheckForVersion.ContainsKey(deviceData.DeviceId))
                {
                    deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, false);
                }

                deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = false;
            }
        }

        /// <summary>
        /// Collects requirement warnings. Unsupported devices are untracked and reported with
        /// false. Devices in the update-available state get two statuses, one with the current
        /// version and one with the newer version if one is found, and also return false.
        /// Everything else returns true, even when CheckStatuses caused the device to be untracked.
        /// </summary>
        public async Task<bool> CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
            {
                RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                    Statuses = statuses.ToImmutableList()
                });
                return false;
            }

            // The returned bool is ignored; only the warning added to statuses has an effect.
            await CheckBatteryAsync(currentDeviceData.DeviceId, statuses);
            dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, deviceInCallStatus, currentlyInCall);

            if (currentDeviceData.State == DeviceState.DeviceStateUpdateAvailable)
            {
                // A blank version is reported as "Unknown" and also passed to the version lookup.
                string deviceFirmwareVersion = string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion) ? "Unknown" : currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();

                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = deviceFirmwareVersion,
                    Statuses = statuses.ToImmutableList()
                });

                SteppedFirmwareInfo newerFirmware = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(currentDeviceData.LensProductId, deviceFirmwareVersion);

                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = string.IsNullOrWhiteSpace(newerFirmware?.Version) ? deviceFirmwareVersion : newerFirmware.Version,
                    Statuses = statuses.ToImmutableList()
                });

                return false;
            }

            // A true result untracks the device, but the requirement checks below still run for
            // this pass.
            if (dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses))
            {
                RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
            }

            dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);
            // Other devices the processor names for an Attach action are re-checked, each through
            // its own worker.
            foreach (string deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Attach))
            {
                TryStartDfuCheckNow(deviceId);
            }

            return true;
        }

        /// <summary>
        /// Polls every 0.5 s until a battery value exists. It has no timeout, so only the shutdown
        /// token ends the wait, by throwing TaskCanceledException. Example: data arriving after 3 s
        /// means about six polls. Insufficient battery adds a warning and returns false.
        /// </summary>
        private async Task<bool> CheckBatteryAsync(string deviceId, List<DFUWarning> statuses)
        {
            double awaitBatteryUpdateRetryInSeconds = 0.5;

            // Battery can be updated when app starts or battery level changes. If battery level is missing, wait with cancellation support
            while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId))
            {
                await Task.Delay(TimeSpan.FromSeconds(awaitBatteryUpdateRetryInSeconds), gracefulShutdownToken);
            }
            if (!DeviceIdDfuBatterySufficiencyPairs[deviceId])
            {
                statuses.Add(DFUWarning.Device_Has_Insufficient_Battery_For_DFU);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requirement variant for overdue postpones. It never untracks the device, adds
        /// Device_Not_Supported itself, validates postpone status, and ignores the return values;
        /// the caller decides by intersecting the warnings with the blocking set.
        /// </summary>
        public async Task CheckDfuRequirementsForOverduePostponeDevices(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
            {
                statuses.Add(DFUWarning.Device_Not_Supported);
                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                    Statuses = statuses.ToImmutableList()
                });
                return;
            }

            dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(currentDeviceData, statuses, DeviceIdDfuPostponesDataPairs);

            await CheckBatteryAsync(currentDeviceData.DeviceId, statuses);
            dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, deviceInCallStatus, currentlyInCall);

            dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);
            dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);
        }

        /// <summary>
        /// Picks the target version and publishes the final status. A record with UseLatest false
        /// compares against the policy version. With no record, the newest version is resolved. A
        /// record with UseLatest true or null adds the notification-limit warning and needs the
        /// application device registration.
        /// </summary>
        private async Task HandleGetFirmwareVersionAsync(DeviceData deviceData, List<DFUWarning> statuses)
        {
            try
            {
                string currentFirmwareVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();

                // Passes the configured flag to the processor, which may add to statuses.
                dfuAvailabilityWarningsProcessor.CheckCloudDisabled(deviceData, statuses, cloudConnectivityDisabled);

                // Explicit policy target: release notes come from the record, and a blank target
                // is shown as the current version.
                if (DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId) && DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest is false)
                {
                    string versionToDisplay = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].Version;
                    string releaseNotesUrl = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].ReleaseNotesUrl;

                    try
                    {
                        HandleVersionsWithPolicies(deviceData, statuses, currentFirmwareVersion, versionToDisplay);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}",
                            deviceData.DeviceId, deviceData.FirmwareVersion, versionToDisplay);
                        }
                        statuses.Add(DFUWarning.Skipped_Device_Compare);
                    }
                    subscription.Publish(new DeviceDFUStatusResponse
                    {
                        DeviceId = deviceData.DeviceId,
                        Version = string.IsNullOrWhiteSpace(versionToDisplay) ? currentFirmwareVersion : versionToDisplay,
                        ReleaseNoteUrl = releaseNotesUrl,
                        Statuses = statuses.ToImmutableList()
                    });
                    return;
                }

                if (!DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId))
                {
                    // Provider result or firmware lookup; it may be null, in which case the device
                    // is reported as having the newest firmware.
                    SteppedFirmwareInfo currentFirmwareInfo = await GetFirmwareInfoAsync(deviceData);
                    string versionToDisplay = currentFirmwareInfo?.Version.TrimPrecedingLetterVFromVersionString(); // For UI
                    string newerVersion = versionToDisplay ?? currentFirmwareVersion;
                    // A non-empty stepped list overrides the shown version with its last entry.
                    // Example: current 1.0, info 1.3 with steps [1.1, 1.2, 1.3] shows 1.3 and,
                    // since 1.3 is newer, publishes FirmwareUpdateRequestChanged.
                    if (currentFirmwareInfo?.SteppedVersionList != null && currentFirmwareInfo.SteppedVersionList.Any())
                    {
                        newerVersion = currentFirmwareInfo.SteppedVersionList.Last();
                    }

                    try
                    {
                        if (string.IsNullOrWhiteSpace(versionToDisplay))
                        {
                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug("[" + deviceData.DeviceId + "] Device has FW version: " + deviceData.FirmwareVersion +
                                ", it's equal to newest version");
                            }

                            statuses.Add(DFUWarning.Device_Has_Newest_FW);
                        }
                        else
                        {
                            // Despite its name, this holds the Compare result: negative means the
                            // offered version is lower than the device's, zero means equal,
                            // positive means newer.
                            int firmwareVersion = VersionsHelper.Compare(versionToDisplay, currentFirmwareVersion);

                            if (firmwareVersion < 0)
                            {
                                dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, versionToDisplay, statuses);
                            }
                            else if (firmwareVersion == 0)
                            {
                                statuses.Add(DFUWarning.Device_Has_Newest_FW);
                            }
                            else
                            {
                                // This class handles the message too and stores it in
                                // DeviceIdToFirmwareUpdateDataPairs.
                                subscription.Publish(new FirmwareUpdateRequestChanged
                                {
                                    DeviceId = deviceData.DeviceId,
                                    ArchiveUrl = currentFirmwareInfo?.Url,
                                    Version = currentFirmwareInfo?.Version,
                                    SteppedVersionsList = currentFirmwareInfo?.SteppedVersionList
                                });

                                statuses.Add(DFUWarning.Device_Does_Not_Have_Newest_FW);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}",
                        deviceData.DeviceId, deviceData.FirmwareVersion, currentFirmwareInfo.Version);
                        }
                        statuses.Add(DFUWarning.Skipped_Device_Compare);
                    }

                    subscription.Publish(new DeviceDFUStatusResponse
                    {
                        DeviceId = deviceData.DeviceId,
                        Version = newerVersion,
                        ReleaseNoteUrl = currentFirmwareInfo?.ReleaseNotes,
                        Statuses = statuses.ToImmutableList()
                    });
                    return;
                }

                if (!DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId)) { return; }

                statuses.Add(DFUWarning.Device_Has_New_FW_Notification_Limit);

                // The thrown exception is caught by the outer catch, which logs it; no status is
                // published for this pass.
                if (!ld2ConnectedIot)
                {
                    throw new Exception("Lens Desktop not registered, cannot fetch policy versions");
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{DeviceId}] Policies exists", deviceData.DeviceId);
                }

                string version;

                string releaseNotes;
                // Only UseLatest true fetches the newest version; false is handled above, so null
                // falls to the record's version.
                if (DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest == true)
                {
                    SteppedFirmwareInfo currentFirmwareInfo = await GetFirmwareInfoAsync(deviceData);
                    version = currentFirmwareInfo?.Version.TrimPrecedingLetterVFromVersionString();
                    releaseNotes = currentFirmwareInfo?.ReleaseNotes;
                }
                else
                {
                    version = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].Version;
                    releaseNotes = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].ReleaseNotesUrl;
                }

                try
                {
                    HandleVersionsWithPolicies(deviceData, statuses, currentFirmwareVersion, version);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}",
                        deviceData.DeviceId, deviceData.FirmwareVersion, version);
                    }
                    statuses.Add(DFUWarning.Skipped_Device_Compare);
                }

                subscription.Publish(new DeviceDFUStatusResponse
                {
                    DeviceId = deviceData.DeviceId,
                    Version = string.IsNullOrWhiteSpace(version) ? currentFirmwareVersion : version,
                    ReleaseNoteUrl = releaseNotes,
                    Statuses = statuses.ToImmutableList()
                });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "[{DeviceId}] Error checking for firmware", deviceData.DeviceId);
                }
            }
        }

        /// <summary>
        /// Returns true without waiting when cloud connectivity is disabled or no gate exists.
        /// Otherwise it waits on the gate with the configured maximum length and retry interval. A
        /// timeout sets the gate so later checks skip the wait and this one continues; cancellation
        /// or a false from the awaiter stops the check.
        /// </summary>
        private async Task<bool> AwaitForPoliciesAsync(DeviceData deviceData)
        {
            if (cloudConnectivityDisabled)
            {
                return true;
            }

            if (deviceIdPolicyReceived.TryGetValue(deviceData.DeviceId, out ManualResetEventSlim policyReceivedForCurrentDevice))
            {
                try
                {
                    AwaitForEventData awaitForEventData = new(policyReceivedForCurrentDevice,
                        PolicyReceivedEventName + " " + deviceData.DeviceId,
                        dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds,
                        dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);
                    // The awaiter is resolved from the service provider on each call instead of
                    // being held as a field.
                    if (!await serviceProvider.GetRequiredService<IEventAwaiter>().AwaitForEventAsync(awaitForEventData, gracefulShutdownToken))
                    {
                        return false;
                    }
                }
                catch (TimeoutException)
                {
                    policyReceivedForCurrentDevice.Set();
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("[{DeviceId}] Waiting for policies timeouted, will continue, policies received: {PolicyReceived}", deviceData.DeviceId, policyReceivedForCurrentDevice.IsSet);
                    }
                }
                catch (TaskCanceledException)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Waiting for policies canceled, exiting");
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Test-and-set on the running flag: it returns true only when a check is already running
        /// and otherwise marks one as started. Callers hold checkingForCurrentlyRunningVersionLock,
        /// so two callers cannot both get false.
        /// </summary>
        private bool IsSoftwareCheckCurrentlyRunningForDevice(DeviceData deviceData) 
        {
            if (!deviceIdCurrentlyRunningCheckForVersion.TryGetValue(deviceData.DeviceId, out bool currentlyChecking))
            {
                deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, true);
                return false;
            }
            if (currentlyChecking)
            {
                return true;
            }

            deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = true;
            return false;
        }

        /// <summary>
        /// Classifies a policy target against the current firmware. A blank target is reported as
        /// not available; a lower target is reported as lower; an equal target is reported and also
        /// resets the postpone count; a higher one adds Device_Does_Not_Have_Newest_FW. Example:
        /// current 2.0, target 2.1, so the warning is added.
        /// </summary>
        private void HandleVersionsWithPolicies(DeviceData deviceData, List<DFUWarning> statuses, string currentFirmwareVersion, string newestFirmware)
        {
            if (string.IsNullOrWhiteSpace(newestFirmware))
            {
                dfuAvailabilityWarningsProcessor.HandleFirmwareNotAvailable(deviceData.DeviceId, statuses);
                return;
            }
            if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) < 0)
            {
                dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, newestFirmware, statuses);
                return;
            }
            if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) == 0)
            {
                dfuAvailabilityWarningsProcessor.HandleFirmwareVersionEqual(deviceData, newestFirmware, statuses);
                TryClearPostponeStatusForDevice(deviceData.DeviceId);
                return;
            }

            statuses.Add(DFUWarning.Device_Does_Not_Have_Newest_FW);
        }

        private void GetDeviceSetting(string deviceId, string settingName)
        {
            subscription.Publish(new DeviceSettingValueRequested
            {
                DeviceId = deviceId,
                SettingName = settingName,
            });
        }

        /// <summary>
        /// Battery gate in front of ScheduleDfu. It may wait until battery data exists and returns
        /// false without publishing when the battery is insufficient.
        /// </summary>
        private async Task<bool> TryScheduleDfu(bool useLatest, string deviceId, string version = "", string archiveUrl = "")
        {
            if (!await CheckBatteryAsync(deviceId, new List<DFUWarning> { }))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{DeviceId}] Device battery level is too low. Refusing to schedule a DFU", deviceId);
                }
                return false;
            }

            ScheduleDfu(useLatest, deviceId, version, archiveUrl);

            return true;
        }

        /// <summary>
        /// Newest-available requests carry no version and ask for a daily recheck; explicit
        /// requests carry the version and archive URL. Neither kind sets SilentUpdate.
        /// </summary>
        private void ScheduleDfu(bool useLatest, string deviceId, string version = "", string archiveUrl = "")
        {
            if (useLatest)
            {
                subscription.Publish(new ScheduleDfuRequested()
                {
                    Id = Guid.NewGuid(),
                    DfuType = DfuExecutionType.DfuExecutionTypeNewestAvailable,
                    DeviceId = deviceId,
                    PolicyRequested = true,
                    RecheckEveryDay = true,
                    IsTimeToExecuteDfu = true
                });
            }
            else
            {
                subscription.Publish(new ScheduleDfuRequested()
                {
                    Id = Guid.NewGuid(),
                    DfuType = DfuExecutionType.DfuExecutionTypeExplicit,
                    DeviceId = deviceId,
                    FirmwareVersion = version,
                    FirmwareUrl = archiveUrl,
                    PolicyRequested = true,
                    IsTimeToExecuteDfu = true
                });
            }
        }

        /// <summary>
        /// The first provider whose predicate matches builds the result from a fresh, empty
        /// SteppedFirmwareInfo, so list order decides between overlapping predicates. Returns null
        /// when none match.
        /// </summary>
        private SteppedFirmwareInfo? ApplyFirmwareProvider(DeviceData deviceData, IEnumerable<(Func<DeviceData, bool> isTargetDevice, Func<SteppedFirmwareInfo, SteppedFirmwareInfo> getFirmwareInfo)> firmwareProviders)
        {
            foreach (var (isTargetDevice, getFirmwareInfo) in firmwareProviders)
            {
                if (isTargetDevice(deviceData))
                {
                    return getFirmwareInfo(new SteppedFirmwareInfo());
                }
            }
            return null;
        }

        /// <summary>
        /// Provider-specific info wins; otherwise the lookup uses the product id and the raw
        /// current firmware version. The result can be null.
        /// </summary>
        private async Task<SteppedFirmwareInfo> GetFirmwareInfoAsync(DeviceData deviceData)
        {
            IEnumerable < (Func<DeviceData, bool> isTargetDevice, Func<SteppedFirmwareInfo, SteppedFirmwareInfo> getFirmwareInfo)> firmwareProviders = GetFirmwareProviders();

            SteppedFirmwareInfo? firmware = ApplyFirmwareProvider(deviceData, firmwareProviders);

            firmware ??= await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId, deviceData.FirmwareVersion);

            return firmware;
        }

        /// <summary>
        /// Fixed list of predicate and builder pairs for three device and firmware combinations,
        /// checked in this order.
        /// </summary>
        private IEnumerable<(Func<DeviceData, bool> isTargetDevice, Func<SteppedFirmwareInfo, SteppedFirmwareInfo> getFirmwareInfo)> GetFirmwareProviders()
        {
            return
            [
                (HP960Firmware821Provider.IsHp960CameraWithFirmware821, HP960Firmware821Provider.GetFirmwareInfoForHp960CameraWithFirmware821),
                (HP420Firmware2011Provider.IsHp420CameraWithFirmware2011, HP420Firmware2011Provider.GetFirmwareInfoForHp420CameraWithFirmware2011),
                (HP620Firmware821Provider.IsHp620CameraWithFirmware821, HP620Firmware821Provider.GetFirmwareInfoForHp620CameraWithFirmware821)
            ];
        }

        /// <summary>
        /// After a stepped update step succeeds, schedules the next step or ends the sequence. An
        /// empty target, or an info result without stepped versions, publishes
        /// SteppedUpgradesTerminated. Otherwise the first entry of the stepped list is requested
        /// explicitly with the info URL. Example: steps [1.2, 1.3] request 1.2 next.
        /// </summary>
        private async void HandleDfuStepSucceededAsync(DfuStepSucceeded checkForSteppedInfo)
        {
            string steppedVersion = checkForSteppedInfo.TargetVersion;
            if (string.IsNullOrEmpty(steppedVersion))
            {
                subscription.Publish(new SteppedUpgradesTerminated() { DeviceId = checkForSteppedInfo.DeviceId });
                return;
            }

            SteppedFirmwareInfo? steppedInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(checkForSteppedInfo.Pid, checkForSteppedInfo.CurrentVersion, steppedVersion);
            if (steppedInfo != null && steppedInfo.SteppedVersionList?.Count > 0)
            {
                // PolicyRequested copies IsExplicitVersion from the succeeded step, so each step
                // keeps the origin of the sequence.
                subscription.Publish(new ScheduleDfuRequested()
                {
                    Id = Guid.NewGuid(),
                    DfuType = DfuExecutionType.DfuExecutionTypeExplicit,
                    DeviceId = checkForSteppedInfo.DeviceId,
                    FirmwareVersion = steppedInfo?.SteppedVersionList?.FirstOrDefault(""),
                    FirmwareUrl = steppedInfo?.Url,
                    PolicyRequested = checkForSteppedInfo.IsExplicitVersion,
                    IsTimeToExecuteDfu = true,
                });
            }
            else
            {
                subscription.Publish(new SteppedUpgradesTerminated() { DeviceId = checkForSteppedInfo.DeviceId });
            }
        }
    }
}
