/*
 * Runs as a hosted background service that turns device, call, battery, Lens Desktop and policy
 * events from the bus into DFU requests for a DfuScheduler and an AutomaticFirmwareUpdater, both
 * of which it creates and owns. A policy becomes a silent-update entry in
 * deviceSilentUpdatePolicies when its AllowUpdatePostponeTimes is 0 or the global override is on.
 * One entry object is stored under several ids and is changed in place by the request handler, the
 * status publisher, the mode-change handler and a periodic checker loop. Silent DFUs wait while
 * inCallStatus, BlockUpdates or lensDesktopUpdateInProgress is set, counted attempts stop at
 * MaxAttempts (3), and the checker leaves 10 minutes between attempts. ExecuteAsync stores the
 * shutdown token used by battery waits, applies the persisted schedule settings and removes
 * matching MSI files, then handles events until shutdown.
 */
using System.Collections.Concurrent;
using LensControlService.DfuExecution.SoftwareUpdate;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using LensControlService.Interfaces.ClientContext;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static LensControlService.DfuExecution.DfuExecutionHelperMethods;

namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Its state is a few flags (call, Lens Desktop update, global override) and concurrent maps.
    /// Bus handlers and the fire-and-forget checker task started in the constructor both read and
    /// write that state, and only HandleLensDesktopUpdateStatusChange takes a lock when it changes
    /// its flag.
    /// </summary>
    public class DfuExecutionBackgroundService : BackgroundService
    {
        private readonly ILogger<DfuExecutionBackgroundService> logger;
        /// <summary>
        /// Set on the first Dispose(bool) call, so the owned subscription, updater and scheduler
        /// are disposed only once even when Dispose is called again.
        /// </summary>
        private bool isDisposed;
        private const string ServiceName = nameof(DfuExecutionBackgroundService);
        /// <summary>
        /// Key under which the schedule window settings (start, end, interval and the disable flag)
        /// are read and saved in the object database, under DfuProgramDataPath.
        /// </summary>
        private const string DfuAutomaticUpdateSettingsFileName = "dfuAutomaticUpdateSettings";
        /// <summary>
        /// Compared with == against DeviceCallConnectionStatusChanged.CallStatus, so the match is
        /// exact and case-sensitive. Any other value, including one with different casing, counts
        /// as not in a call.
        /// </summary>
        private const string CallConnectedStatus = "connected";
        /// <summary>
        /// The constructor replaces this initializer with the configured options value. It only
        /// keeps the field non-null until that assignment.
        /// </summary>
        private readonly ConstantsOptions constantsOptions = new ConstantsOptions();
        private readonly ISubscription subscription;
        private readonly IFileSystem fileSystem;
        private readonly ILensControlServiceVersion version;
        /// <summary>
        /// Key for the SilentUpdateSettings record, which holds both the device and the app silent
        /// override flags.
        /// </summary>
        private readonly string silentUpdateSettingsKeyName = "SilentUpdateSettings";
        
        private readonly IObjectDatabase database;
        private readonly IFirmwareVersionGetter firmwareVersionGetter;
        private readonly IClientContextProvider clientContextProvider;
        private readonly DfuOptions dfuOptions;
        private readonly Context context;
        private readonly AutomaticFirmwareUpdater automaticFirmwareUpdater;
        private readonly DfuScheduler dfuScheduler;
        private readonly TasksTracker tasksTracker = new TasksTracker();
        private bool globalSilentUpdateOverride = false; // Global override for silent updates
        /// <summary>
        /// Latest battery sufficiency for each device id, filled only by
        /// DfuBatterySufficiencyChanged events. HasEnoughBatteryAsync waits until a device has an
        /// entry here, so a device that never reports its battery state keeps every path that
        /// checks its battery waiting.
        /// </summary>
        public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; private set; } = new ();
        private readonly ConcurrentDictionary<string, string> firmwareUrlMap = new ();
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> requestIdFirmwareDownloadCancellationTokenPairs = new();
        /// <summary>
        /// Silent-update state, keyed case-insensitively by DeviceId and LensDeviceId.
        /// HandlePoliciesUpdatePostponeChangedAsync stores one SilentUpdatePolicyInfo instance
        /// under up to three keys, so a change made through one key shows through the others. A
        /// count taken over this map therefore counts keys, not devices.
        /// </summary>
        private readonly ConcurrentDictionary<string, SilentUpdatePolicyInfo> deviceSilentUpdatePolicies = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Assigned at the start of ExecuteAsync, and HasEnoughBatteryAsync uses it to stop waiting
        /// at shutdown. Until it is assigned it holds the default token, which never cancels.
        /// </summary>
        private CancellationToken gracefulShutdownToken;
        /// <summary>
        /// Set from LensDesktopUpdateStatusEvent. While it is true, silent DFUs are postponed and
        /// the pending-update checks return early. Visible DFU requests are not held back by it.
        /// </summary>
        private bool lensDesktopUpdateInProgress = false;
        private readonly object lensDesktopUpdateLock = new object();
        /// <summary>
        /// System-wide call flag, written by both HandleInCallUpdated and HandleDeviceCallStatus,
        /// so the event that arrives last decides it. Whenever it changes, it is copied into
        /// dfuScheduler.BlockDfu and automaticFirmwareUpdater.BlockUpdates.
        /// </summary>
        private bool inCallStatus = false;

        // Class to track silent update policies for each device
        internal class SilentUpdatePolicyInfo
        {
            /// <summary>
            /// Version the silent update aims at. It is compared with device firmware through
            /// IsTargetVersionAlreadyInstalled, and with a completed DFU's version by exact string
            /// equality in PublishDfuStatusChanged.
            /// </summary>
            public string TargetVersion { get; set; } = string.Empty;
            /// <summary>
            /// Cleared once a DFU is scheduled or the work is finished. It is set again on detach,
            /// on reconnect, when a request is blocked, and when silent mode is turned on. Without
            /// the global override, CheckForPendingSilentUpdatesAsync skips entries where this is
            /// false.
            /// </summary>
            public bool SilentUpdatePending { get; set; } = true;
            /// <summary>
            /// DateTime.MinValue means no attempt yet, so the 10-minute cooldown test in
            /// CheckForPendingSilentUpdatesAsync passes at once. The other values stored here are
            /// UTC times.
            /// </summary>
            public DateTime LastAttempt { get; set; } = DateTime.MinValue;
            /// <summary>
            /// Number of counted attempts. Setting it to MaxAttempts is also how the code marks an
            /// update as done or not needed, so a value of 3 means either outcome and stops all
            /// further automatic tries.
            /// </summary>
            public int AttemptCount { get; set; } = 0; // Track number of attempts
            public string DeviceId { get; set; } = string.Empty; // Store reference to current device ID
            public string LensDeviceId { get; set; } = string.Empty; // Store reference to LensDeviceId if available
            /// <summary>
            /// Copied from the policy. A value of 0 is what makes a policy silent when the global
            /// override is off, and HandleDfuRequestEventAsync uses it to correct a request's
            /// SilentUpdate flag.
            /// </summary>
            public int AllowUpdatePostponeTimes { get; set; } = 0;
            /// <summary>
            /// Tries are allowed only while AttemptCount is below this value. Counted attempts move
            /// the count 0→1, 1→2 and 2→3, and after that every path refuses the entry.
            /// </summary>
            public const int MaxAttempts = 3; // Maximum number of automatic attempts
        }

        /// <summary>
        /// Takes the option values, registers every bus handler and restores the persisted global
        /// silent-update override, then announces it. It then starts the silent-update checker and
        /// builds the owned updater and scheduler. The three async handlers (the DFU request, the
        /// postpone policy and the silent mode change) are registered with RegisterNonBlocking, and
        /// all the others with RegisterBlocking.
        /// </summary>
        public DfuExecutionBackgroundService(
            ILogger<DfuExecutionBackgroundService> logger,
            ILoggerFactory loggerFactory,
            IOptions<ConstantsOptions> constantsOptions,
            IOptions<DfuOptions> dfuOptions,
            IConfiguration configuration,
            IBus eventBus,
            IServiceProvider serviceProvider,
            IObjectDatabase database,
            IFirmwareVersionGetter firmwareVersionGetter,
            ISoftwareComponentUpdater softwareComponentUpdater,
            ILensControlServiceUpdater lensControlServiceUpdater,
            IKeyValueDatabase kvDatabase,
            IClientContextProvider clientContextProvider,
            ILensControlServiceVersion version,
            IFileSystem fileSystem)
        {
            this.logger = logger;
            // IOptions.Value is read once here, so this instance keeps the option values it
            // started with.
            this.constantsOptions = constantsOptions.Value;
            this.dfuOptions = dfuOptions.Value;
            this.fileSystem = fileSystem;
            this.database = database;
            this.firmwareVersionGetter = firmwareVersionGetter;
            this.clientContextProvider = clientContextProvider;
            this.version = version;
            // Create subscription to event bus
            subscription = eventBus.Subscribe(ServiceName)
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
                .RegisterBlocking<DeviceCallConnectionStatusChanged>(HandleDeviceCallStatus)
                .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
                .RegisterNonBlocking<ScheduleDfuRequested>(HandleDfuRequestEventAsync)
                .RegisterBlocking<PreparingForDfuFailed>(HandlePreparingForDfuFailedEvent)
                .RegisterBlocking<GetAvailableDeviceFirmwareRequested>(HandleGetAvailableDeviceFirmwareRequest)
                .RegisterBlocking<DfuCancellationRequested>(HandleCancelDfu)
                .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                .RegisterBlocking<DfuAutomaticUpdateSettingsChangeRequested>(HandleDfuAutomaticUpdateSettingsChangeRequested)
                .RegisterBlocking<RemoveAllDfuScheduleRequested>(HandleRemoveAllDfuSchedule)
                .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
                .RegisterNonBlocking<SilentUpdateModeChangeRequested>(HandleSilentUpdateModeChangeRequested)
                .RegisterBlocking<LensDesktopUpdateStatusEvent>(HandleLensDesktopUpdateStatusChange)
                .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged);

            // Logs the checker timing taken from DfuOptions: the first pass waits
            // SilentUpdateInitialDelayInSeconds, and later passes are
            // SilentUpdateCheckIntervalInMinutes apart.
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogDebug("Silent update initial delay: {DelayInSeconds} seconds, check interval: {IntervalInMinutes} minutes", 
                    this.dfuOptions.SilentUpdateInitialDelayInSeconds, this.dfuOptions.SilentUpdateCheckIntervalInMinutes);
            }

            //Read existing silentUpdateMode from Repository
            var silentUpdateSettings = database.Read<SilentUpdateSettings>(silentUpdateSettingsKeyName, this.constantsOptions.DfuProgramDataPath);
            // Only the device override is restored into memory. The app override is kept in the
            // same record but is only logged here. With no saved record, the override stays false.
            if (silentUpdateSettings != null)
            {
                this.globalSilentUpdateOverride = silentUpdateSettings.GlobalSilentDevicesUpdateOverride;
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Loaded silent update settings: DevicesOverride={DevicesOverride}, AppOverride={AppOverride}", 
                        silentUpdateSettings.GlobalSilentDevicesUpdateOverride, silentUpdateSettings.GlobalSilentAppUpdateOverride);
                }
            }
            else if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("No saved silent update settings found, using default: GlobalSilentUpdateOverride={GlobalSilentUpdateOverride}", 
                    this.globalSilentUpdateOverride);
            }

            // Announces the restored override during construction, so listeners learn the starting
            // mode. When no record was found, the value sent is false.
            subscription.Publish(new SilentDfuModeChanged() { SilentDevicesUpdate = this.globalSilentUpdateOverride }); 

            // The checker runs as a fire-and-forget task. It is not added to tasksTracker, so the
            // shutdown wait in ExecuteAsync does not include it.
            System.Threading.Tasks.Task.Run(async () =>
            {
                await RunSilentUpdateCheckerAsync(this.gracefulShutdownToken);
            });

            // Context is captured once here. SetAutomaticUpdateSettings compares it with
            // Context.Hub to decide whether to also publish ApplicationSettingsUpdated.
            context = clientContextProvider.Context;
            // The updater is given this service's own subscription, which this service disposes in
            // Dispose(bool).
            automaticFirmwareUpdater = new AutomaticFirmwareUpdater(loggerFactory.CreateLogger<AutomaticFirmwareUpdater>(), subscription, firmwareVersionGetter, softwareComponentUpdater, lensControlServiceUpdater, kvDatabase, database, configuration, this.constantsOptions);
            // When the updater decides a scheduled DFU is due, it raises this event, and
            // OnExecuteScheduledDfuRequest passes the data to dfuScheduler. That handler checks
            // dfuScheduler for null because the handler is attached before the scheduler is
            // created on the next line.
            automaticFirmwareUpdater.ExecuteDfuRequestedNow += OnExecuteScheduledDfuRequest;
            dfuScheduler = new DfuScheduler(serviceProvider, subscription, this.constantsOptions);
        }

        /// <summary>
        /// Because it is sealed, subclasses can't replace this override. It runs the managed
        /// cleanup in Dispose(bool) and then suppresses finalization.
        /// </summary>
        public override sealed void Dispose()
        {
            // Clean up our connection to the event bus
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The isDisposed guard disposes the owned subscription, updater and scheduler only once.
        /// base.Dispose() sits outside the guard and runs on every call.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;
                if (disposing)
                {
                    subscription?.Dispose();
                    automaticFirmwareUpdater?.Dispose();
                    dfuScheduler?.Dispose();
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Handles the system-level call flag, and does work only when the flag flips, so a
        /// repeated event with the same value changes nothing. On a true-to-false flip with no Lens
        /// Desktop update running, it starts a pending-update check on the thread pool without
        /// awaiting it.
        /// </summary>
        private void HandleInCallUpdated(InCallUpdated inCallUpdated)
        {
            var wasInCall = this.inCallStatus;
            this.inCallStatus = inCallUpdated.IsInCall;
            
            // If call status changed
            if (wasInCall != this.inCallStatus)
            {
                // Store previous blocking state
                bool wasUpdateBlocked = automaticFirmwareUpdater.BlockUpdates;
                
                // Block or unblock all updates based on call status change
                dfuScheduler.BlockDfu = this.inCallStatus;
                // Both blockers follow the call flag, so the scheduler and the automatic updater
                // are blocked and released together.
                automaticFirmwareUpdater.BlockUpdates = this.inCallStatus;
                
                // Log appropriate message
                if (this.inCallStatus && !wasUpdateBlocked)
                {
                    // wasUpdateBlocked was read before BlockUpdates was overwritten, so these
                    // messages reflect a real change in the updater's blocking state. For example,
                    // false→true logs the postpone line and true→true logs nothing.
                    logger.LogInformation("Call detected via system event. Postponing silent update for all devices.");
                }
                else if (!this.inCallStatus && wasUpdateBlocked)
                {
                    logger.LogInformation("Call ended via system event. Silent updates can resume.");
                }

                // Since the call status changed from in-call to not-in-call, check for pending updates
                // but only if no other blocking conditions exist
                if (!this.inCallStatus && wasInCall && !lensDesktopUpdateInProgress)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Call ended - checking for pending silent updates");
                    }
                    // The check is not awaited, so this blocking handler returns at once.
                    // CheckForPendingSilentUpdatesAsync reads every blocking flag again when it
                    // runs.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await CheckForPendingSilentUpdatesAsync();
                    });
                }
            }
        }

        /// <summary>
        /// Adds or replaces the battery flag, so a later event overrides an earlier one. The first
        /// event for a device also ends any HasEnoughBatteryAsync loop waiting for that id.
        /// </summary>
        private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
        {
            if (DeviceIdDfuBatterySufficiencyPairs.ContainsKey(changed.DeviceId))
            {
                DeviceIdDfuBatterySufficiencyPairs[changed.DeviceId] = changed.Sufficient;
            }
            else
            {
                DeviceIdDfuBatterySufficiencyPairs.TryAdd(changed.DeviceId, changed.Sufficient);
            }
        }

        /// <summary>
        /// Tracks whether Lens Desktop is updating. The lock covers reading the old value, storing
        /// the new one and logging. The pending-update check below runs outside the lock and uses
        /// the captured old value.
        /// </summary>
        private void HandleLensDesktopUpdateStatusChange(LensDesktopUpdateStatusEvent updateStatusEvent)
        {
            bool wasUpdating;
            lock (lensDesktopUpdateLock)
            {
                wasUpdating = lensDesktopUpdateInProgress;
                lensDesktopUpdateInProgress = updateStatusEvent.UpdateInProgress;
                
                // Log status change
                if (wasUpdating != lensDesktopUpdateInProgress)
                {
                    if (lensDesktopUpdateInProgress)
                    {
                        logger.LogInformation("Lens Desktop update to version {Version} has started. Silent device firmware updates will be paused.", 
                            updateStatusEvent.Version);
                    }
                    else
                    {
                        // Only the completion message reports Success. The flag is cleared whether
                        // the update succeeded or failed.
                        string result = updateStatusEvent.Success ? "successfully" : "unsuccessfully";
                        logger.LogInformation("Lens Desktop update to version {Version} has completed {Result}. Silent device firmware updates can resume.", 
                            updateStatusEvent.Version, result);
                    }
                }
            }
            
            // When Lens Desktop update completes and no other blocking conditions exist,
            // check for pending updates that were blocked
            if (wasUpdating && !lensDesktopUpdateInProgress && !inCallStatus && !automaticFirmwareUpdater.BlockUpdates)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Lens Desktop update completed - checking for pending silent updates");
                }
                // Started only on a true-to-false transition, and only when no call and no updater
                // block are active. If a call is still running, the call-end handlers start the
                // check later instead.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await CheckForPendingSilentUpdatesAsync();
                });
            }
        }

        /// <summary>
        /// The order matters. The token is stored first because HasEnoughBatteryAsync and later
        /// handlers use it. The persisted schedule settings are applied and saved again, and MSI
        /// files are cleaned, before events are handled. Any exception is logged and rethrown to
        /// the host.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Starting {ServiceName}", ServiceName);
			}

            try
            {
                this.gracefulShutdownToken = gracefulShutdownToken;
                ReadAutomaticUpdateSettingsFromDatabase();
                CleanMSIFiles();

                // Only room clients start the automatic updater's scheduling loop. Other clients
                // still receive and apply settings, but nothing is started for them here.
                if (clientContextProvider.IsRoom)
                {
                    // Start checking for and executing scheduled dfu
                    automaticFirmwareUpdater.Start(gracefulShutdownToken);
                }

                // Keep checking the subscription for ran events and handling them until gracefulShutdownToken is cancelled
                await subscription.WaitForEventsAsync(gracefulShutdownToken);

                if (clientContextProvider.IsRoom)
                {
                    // Stop checking for and executing scheduled dfu
                    automaticFirmwareUpdater.Stop();
                }

                // After the event loop ends, waits up to the configured shutdown timeout for
                // tracked tasks. In this class the only tasks added to tasksTracker are the
                // firmware-list lookups from HandleGetAvailableDeviceFirmwareRequest.
                tasksTracker.WaitForAllTasksToComplete(ShutdownTimeouts.DfuExecutionBackgroundService);

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing {ServiceName}", ServiceName);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Executing {ServiceName} failed", ServiceName);
                }

                throw;
            }
        }

        /// <summary>
        /// Logs around the base BackgroundService stop. The base stop cancels the token given to
        /// ExecuteAsync and waits for ExecuteAsync to finish or for ungracefulShutdownToken to
        /// cancel. Failures are logged and rethrown.
        /// </summary>
        public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Warning))
			{
                logger.LogWarning("Stopping {ServiceName}", ServiceName);
			}

            try
            {
                await base.StopAsync(ungracefulShutdownToken);

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Stopped {ServiceName}", ServiceName);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Stopping {ServiceName} failed", ServiceName);
                }

                throw;
            }
        }

        /// <summary>
        /// Loads the saved window settings and applies them through the same path as a change
        /// request, which also saves and publishes them again.
        /// </summary>
        private void ReadAutomaticUpdateSettingsFromDatabase()
        {
            // If Read returns null, SetAutomaticUpdateSettings logs the resulting failure and
            // still saves and publishes the updater's current values.
            var settings = database.Read<DfuAutomaticUpdateSettingsChangeRequested>(DfuAutomaticUpdateSettingsFileName, constantsOptions.DfuProgramDataPath);
            SetAutomaticUpdateSettings(settings);
        }

        /// <summary>
        /// Deletes .msi files in DfuProgramDataPath whose full path contains the running service's
        /// version string, and keeps the others. The match is a plain substring test. Each file is
        /// handled in its own try, so one failed delete doesn't stop the rest.
        /// </summary>
        private void CleanMSIFiles()
        {
            var msiFiles = fileSystem.GetFiles(constantsOptions.DfuProgramDataPath, "*.msi");
            foreach (var file in msiFiles)
            {
                try
                {
                    if (file.Contains(version.Version))
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("File: {FilePath}, version matches current version ({FileVersion}). Deleting.", file, version.Version);
                        }
                        fileSystem.DeleteFile(file);
                        
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Deleted file: {FilePath}", file);
                        }
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("File: {FilePath}, version does not match current version ({FileVersion}). Skipping.", file, version.Version);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Failed to process file: {FilePath}", file);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the token source registered for the request id. An id with no entry is ignored.
        /// </summary>
        private void HandleCancelDfu(DfuCancellationRequested obj)
        {
            if (requestIdFirmwareDownloadCancellationTokenPairs.TryGetValue(obj.DfuRequestId, out var cancellationTokenSource))
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Sends each enumerated device through the same path as an attach event.
        /// </summary>
        public void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            foreach (var properties in devicesEnumerated.DevicesProperties)
            {
                AttachOrUpdateDevice(properties);
            }
        }

        /// <summary>
        /// Removes the device from the scheduler. If a silent entry is stored under its DeviceId
        /// with fewer than three attempts, the entry is kept and marked pending. The lookup here
        /// uses only the DeviceId key.
        /// </summary>
        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            string deviceId = deviceDetached.Properties.DeviceId;
            dfuScheduler.RemoveDevice(deviceId);

            // Mark that this device needs to retry the silent update if it reconnects
            if (deviceSilentUpdatePolicies.TryGetValue(deviceId, out var policy) && policy.AttemptCount < 3)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Device {DeviceId} with pending update disconnected - will retry on reconnect", deviceId);
                }
                
                // Keep the policy and mark it as pending
                // This will be re-checked when the device reconnects
                policy.SilentUpdatePending = true;
            }
        }

        /// <summary>
        /// Attach and update events share AttachOrUpdateDevice, so a changed firmware version
        /// reaches the scheduler, the updater and the retry check the same way.
        /// </summary>
        public void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
        {
            AttachOrUpdateDevice(deviceAttached.Properties);
        }

        public void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
        {
            AttachOrUpdateDevice(deviceUpdated.Properties);
        }

        /// <summary>
        /// Third-party devices are dropped before any registration. For other devices the order is
        /// scheduler, then updater, then the retry check, so the scheduler already knows the device
        /// when a later silent attempt looks it up.
        /// </summary>
        private void AttachOrUpdateDevice(DeviceData deviceData)
        {
            if (deviceData.IsThirdPartyDevice)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogInformation("{deviceId}/{productName} is incapable of dfu, skipping scheduling of DFU.", deviceData.DeviceId, deviceData.ProductName);
                }
                return;
            }
            dfuScheduler.AddDevice(deviceData);
            automaticFirmwareUpdater.AddOrUpdateDeviceFirmwareVersion(deviceData.DeviceId, deviceData);
            
            // Check if this device has pending silent update attempts
            CheckForInterruptedSilentUpdates(deviceData);
        }

        /// <summary>
        /// Finds the device's entry by DeviceId first and LensDeviceId second. Only entries with 1
        /// or 2 attempts are marked again, because 0 means never tried and 3 means finished or
        /// exhausted. For example, AttemptCount 2 becomes pending again and can make its third and
        /// last try.
        /// </summary>
        private void CheckForInterruptedSilentUpdates(DeviceData deviceData)
        {
            SilentUpdatePolicyInfo? policy = null;
            string deviceIdUsedInPolicySilentUpdate = string.Empty;
            string idType = string.Empty;
            
            // Look for the policy using both DeviceId and LensDeviceId
            if (!string.IsNullOrEmpty(deviceData.DeviceId) && 
                deviceSilentUpdatePolicies.TryGetValue(deviceData.DeviceId, out policy))
            {
                // deviceIdUsedInPolicySilentUpdate receives the label of the id kind that matched,
                // and idType receives the id value. Both are used only in the log line below.
                deviceIdUsedInPolicySilentUpdate = "DeviceId";
                idType = deviceData.DeviceId;
            }
            else if (!string.IsNullOrEmpty(deviceData.LensDeviceId) && 
                     deviceSilentUpdatePolicies.TryGetValue(deviceData.LensDeviceId, out policy))
            {
                deviceIdUsedInPolicySilentUpdate = "LensDeviceId";
                idType = deviceData.LensDeviceId;
            }
            
            // Needs both an entry and a non-empty matched id, so a device whose ids are not keys
            // in the map is left alone.
            if (policy != null && !string.IsNullOrEmpty(idType))
            {
                // If device has a pending silent update that was interrupted
                if (policy.AttemptCount > 0 && policy.AttemptCount < SilentUpdatePolicyInfo.MaxAttempts)
                {
                    policy.SilentUpdatePending = true;
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Detected reconnected device {DeviceIdTypeUsedInPolicySilentUpdate}: {DeviceIdUsedInPolicySilentUpdate} with previous update attempts ({AttemptCount}/{MaxAttempts}) - marking for retry",
                            deviceIdUsedInPolicySilentUpdate, idType, policy.AttemptCount, SilentUpdatePolicyInfo.MaxAttempts);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the settings, then always saves and publishes the updater's resulting values,
        /// whether or not applying succeeded. After a parse failure or an exception, the previous
        /// window is therefore saved and published again.
        /// </summary>
        private void SetAutomaticUpdateSettings(DfuAutomaticUpdateSettingsChangeRequested? settings)
        {
            try
            {
                TryUpdateAutomaticUpdateSettingsAndUpdateNow(settings);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Automatic update settings failed");
                }
            }
            
            // Saving settings now
            database.Save(new DfuAutomaticUpdateSettingsChangeRequested
            {
                StartTime = automaticFirmwareUpdater.StartTime.ToString(),
                EndTime = automaticFirmwareUpdater.EndTime.ToString(),
                CheckInterval = automaticFirmwareUpdater.CheckInterval.ToString(),
                DisableMTRUpdate = automaticFirmwareUpdater.DisableUpdate
            }, DfuAutomaticUpdateSettingsFileName, constantsOptions.DfuProgramDataPath);
            
            // DisableUpdate is sent as DisableMTRUpdate here and as DisableSoftwareUpdate in the
            // Hub message below.
            subscription.Publish(new DfuAutomaticUpdateSettingsChanged
            {
                StartTime = automaticFirmwareUpdater.StartTime.ToString(),
                EndTime = automaticFirmwareUpdater.EndTime.ToString(),
                CheckInterval = automaticFirmwareUpdater.CheckInterval.ToString(),
                DisableMTRUpdate = automaticFirmwareUpdater.DisableUpdate
            });

            // Hub clients also get the values as ApplicationSettingsUpdated.
            // HandleSilentUpdateModeChangeRequested publishes that same message type with only
            // DisableSoftwareUpdate set.
            if (context == Context.Hub)
            {
                subscription.Publish(new ApplicationSettingsUpdated()
                {
                    StartTime = automaticFirmwareUpdater.StartTime.ToString(),
                    EndTime = automaticFirmwareUpdater.EndTime.ToString(),
                    CheckInterval = automaticFirmwareUpdater.CheckInterval.ToString(),
                    DisableSoftwareUpdate = automaticFirmwareUpdater.DisableUpdate
                });
            }
        }

        /// <summary>
        /// Parses both window bounds with TimeSpan.TryParse; for example, "22:00" gives 22 hours
        /// and "6:30:00" gives 6 hours 30 minutes. If either parse fails, the method returns before
        /// touching the updater, so nothing is half applied. A null settings object throws at the
        /// first access, and the caller catches it.
        /// </summary>
        private void TryUpdateAutomaticUpdateSettingsAndUpdateNow(DfuAutomaticUpdateSettingsChangeRequested? settings)
        {
            if (!TimeSpan.TryParse(settings.StartTime, out var startTime))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Error parsing StartTime, value: {StartTime}", settings.StartTime);
                }
                return;
            }

            if (!TimeSpan.TryParse(settings.EndTime, out var endTime))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Error parsing EndTime, value: {EndTime}", settings.EndTime);
                }
                return;
            }

            var interval = ConvertSecondsToTime(settings.CheckInterval);
            var disableUpdate = settings.DisableMTRUpdate;

            // Setting the properties. These will automatically trigger a try to firmware update now if applicable.
            automaticFirmwareUpdater.StartTime = startTime;
            automaticFirmwareUpdater.EndTime = endTime;
            automaticFirmwareUpdater.DisableUpdate = disableUpdate;
            automaticFirmwareUpdater.CheckInterval = interval;

            // Explicitly request to try update now here.
            automaticFirmwareUpdater.TryFirmwareUpdateNow();
        }

        /// <summary>
        /// Change requests from the bus use the same apply, save and publish path as startup.
        /// </summary>
        private void HandleDfuAutomaticUpdateSettingsChangeRequested(DfuAutomaticUpdateSettingsChangeRequested changeRequest)
        {
            SetAutomaticUpdateSettings(changeRequest);
        }

        /// <summary>
        /// Per-device call events update the same system-wide flag as InCallUpdated. When the new
        /// state differs from the flag, both blockers follow it. When it turns false with no Lens
        /// Desktop update running, an unawaited pending-update check starts. The source device is
        /// only logged, so an end-of-call status from any device clears the block for all devices.
        /// </summary>
        private void HandleDeviceCallStatus(DeviceCallConnectionStatusChanged callUpdate)
        {
            bool wasUpdateBlocked = automaticFirmwareUpdater.BlockUpdates;
            // Only the exact string "connected" means in a call. For example, "disconnected" and
            // "Connected" both give false.
            bool isInCall = callUpdate.CallStatus == CallConnectedStatus;
            
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Device {DeviceId} call status changed to {CallStatus}", 
                    callUpdate.Source, callUpdate.CallStatus);
            }

            // Only change if actually different
            if (isInCall != this.inCallStatus)
            {
                this.inCallStatus = isInCall;
                // Block/unblock updates based on call status
                dfuScheduler.BlockDfu = isInCall;
                automaticFirmwareUpdater.BlockUpdates = isInCall;
                
                if (isInCall && !wasUpdateBlocked)
                {
                    logger.LogInformation("Call detected from device {DeviceId}. Postponing silent update for device {DeviceId} and all other pending updates", 
                        callUpdate.Source, callUpdate.Source);
                }
                else if (!isInCall && wasUpdateBlocked)
                {
                    logger.LogInformation("Call ended for device {DeviceId}. Silent updates can resume", callUpdate.Source);
                }

                // Since the call has ended, check for any pending silent updates
                // but only if no other blocking conditions exist
                if (!isInCall && !lensDesktopUpdateInProgress)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Device call ended - checking for pending silent updates");
                    }
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await CheckForPendingSilentUpdatesAsync();
                    });
                }
            }
        }

        /// <summary>
        /// Passes the failure to the scheduler by device id. Nothing else in this class reacts to
        /// it.
        /// </summary>
        public void HandlePreparingForDfuFailedEvent(PreparingForDfuFailed dfuRequest)
        {
            dfuScheduler.PreparingForDfuFailedStatusUpdate(dfuRequest.DeviceId);
        }

        /// <summary>
        /// Handles a DFU request in a fixed order. The device must be known, and the battery must
        /// be sufficient, which may mean waiting for a battery report. An already-installed version
        /// ends the request unless it is a language change. A policy request's SilentUpdate flag is
        /// then matched to the stored entry. Finally the request goes to the scheduler, is
        /// postponed, or is given to the automatic updater for later.
        /// </summary>
        public async Task HandleDfuRequestEventAsync(ScheduleDfuRequested dfuRequest)
        {
            var deviceData = dfuScheduler.GetDevice(dfuRequest.DeviceId);
            if (!CheckDeviceExists(dfuRequest, deviceData))
            {
                return;
            }

            if (!await CheckHasEnoughBatteryAsync(dfuRequest, deviceData))
            {
                return;
            }
            
            // A request with a LanguageId is only logged and skips the same-version check below,
            // so a language change goes on even when the device already has the requested version.
            if (!string.IsNullOrWhiteSpace(dfuRequest.LanguageId))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}", 
                        deviceData.DeviceId, dfuRequest.FirmwareVersion, dfuRequest.LanguageId);
                }
            }
            // Skip the update if the device is already on the requested version
            else if (!string.IsNullOrEmpty(dfuRequest.FirmwareVersion) && 
                    !string.IsNullOrEmpty(deviceData.FirmwareVersion) && 
                    IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, dfuRequest.FirmwareVersion))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Skipping DFU for device {DeviceId} - already on version {CurrentVersion} (target: {TargetVersion})",
                        deviceData.DeviceId, deviceData.FirmwareVersion, dfuRequest.FirmwareVersion);
                }
                
                // Update policy status to check if needed for silent updates
                if (dfuRequest.SilentUpdate && deviceSilentUpdatePolicies.TryGetValue(dfuRequest.DeviceId, out var policy))
                {
                    // The request is dropped as already satisfied, and its entry is marked
                    // finished so the checker stops retrying it.
                    policy.SilentUpdatePending = false;
                    policy.AttemptCount = SilentUpdatePolicyInfo.MaxAttempts; // Mark as completed
                }
                return;
            }

            // For update policy-requested silent updates, verify consistency between SilentUpdate flag and policy
            if (dfuRequest.PolicyRequested)
            {
                // expectedSilentUpdate follows the same rule as policy intake: silent when the
                // global override is on or AllowUpdatePostponeTimes is 0. With the override off
                // and AllowUpdatePostponeTimes 2, the result is false, so a request marked
                // SilentUpdate=true is replaced by a visible copy made with a with expression.
                // With AllowUpdatePostponeTimes 0, the request stays silent.
                bool expectedSilentUpdate = false;
                int allowPostponeTimes = -1;
                
                // Look up the device silent update policy to check consistency
                if (deviceSilentUpdatePolicies.TryGetValue(dfuRequest.DeviceId, out var policyInfo) ||
                    (!string.IsNullOrEmpty(deviceData.LensDeviceId) && 
                     deviceSilentUpdatePolicies.TryGetValue(deviceData.LensDeviceId, out policyInfo)))
                {
                    allowPostponeTimes = policyInfo.AllowUpdatePostponeTimes;
                    expectedSilentUpdate = globalSilentUpdateOverride || allowPostponeTimes == 0;
                    
                    // Check if the request's SilentUpdate flag matches what we expect based on policy
                    if (dfuRequest.SilentUpdate != expectedSilentUpdate)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("Policy consistency issue detected for device {DeviceId}: Request SilentUpdate={RequestSilent} but policy has AllowPostponeTimes={AllowPostponeTimes} (SilentUpdate should be {PolicySilent})",
                                dfuRequest.DeviceId, dfuRequest.SilentUpdate, allowPostponeTimes, expectedSilentUpdate);
                        }
                        
                        // Fix the inconsistency - determine the correct value from policy rather than request
                        dfuRequest = dfuRequest with { SilentUpdate = expectedSilentUpdate };
                    }
                }
                else if (dfuRequest.SilentUpdate)
                {
                    // If there's no matching policy but SilentUpdate is true, log a warning
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Request marked as policy-requested silent update for device {DeviceId}, but no matching policy found",
                            dfuRequest.DeviceId);
                    }
                }
            }
            
            // Update policy attempt tracking if this is a silent update
            if (dfuRequest.SilentUpdate && 
                deviceSilentUpdatePolicies.TryGetValue(dfuRequest.DeviceId, out var policyToUpdate))
            {
                // LastAttempt is stamped before the blocking checks below. A silent request that
                // ends up postponed therefore still starts the 10-minute cooldown that the checker
                // applies.
                policyToUpdate.LastAttempt = DateTime.UtcNow;
            }

            // IsTimeToExecuteDfu false means the request is only offered to the automatic updater
            // for a later run. True means run now unless one of the blockers below applies.
            if (dfuRequest.IsTimeToExecuteDfu)
            {
                // NEVER execute a silent update on a device in a call
                // NEVER execute a silent update when Lens Desktop update is in progress
                if ((inCallStatus || automaticFirmwareUpdater.BlockUpdates) && dfuRequest.SilentUpdate)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("System is in an active call. Postponing silent DFU for device {DeviceId}",
                            dfuRequest.DeviceId);
                    }
                    
                    // Mark the policy so we'll retry later
                    if (deviceSilentUpdatePolicies.TryGetValue(dfuRequest.DeviceId, out var policy))
                    {
                        // Leaving the entry pending lets CheckForPendingSilentUpdatesAsync pick it
                        // up after the call or block ends. The request itself is discarded.
                        policy.SilentUpdatePending = true;
                    }
                    return;
                }
                else if (lensDesktopUpdateInProgress && dfuRequest.SilentUpdate)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Lens Desktop update is in progress. Postponing silent DFU for device {DeviceId}",
                            dfuRequest.DeviceId);
                    }
                    
                    // Mark the policy so we'll retry later
                    if (deviceSilentUpdatePolicies.TryGetValue(dfuRequest.DeviceId, out var policy))
                    {
                        // Same retry path as the call case. Visible requests never enter this
                        // branch, so a Lens Desktop update does not hold them back.
                        policy.SilentUpdatePending = true;
                    }
                    return;
                }
                else if ((inCallStatus || automaticFirmwareUpdater.BlockUpdates) && !dfuRequest.SilentUpdate)
                {
                    // Regular (visible) DFU requests are postponed during calls
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        // A visible request during a call is not dropped. It is given to the
                        // automatic updater to schedule for later.
                        logger.LogInformation("System is in an active call. Postponing DFU for device {DeviceId}",
                            dfuRequest.DeviceId);
                    }
                    
                    // Add to the list of scheduled DFUs instead
                    automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
                    return;
                }
                
                // At this point no call is in progress, and for silent updates
                // no Lens Desktop update is in progress either
                dfuScheduler.ScheduleDfu(dfuRequest);
            }
            else
            {
                // If it's not time then ask if firmware service have a more up to date firmware
                automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
            }
        }

        /// <summary>
        /// Publishes a Failed status with NotEnoughBattery when the device's stored battery flag is
        /// false. HasEnoughBatteryAsync may first wait for the device's first battery report.
        /// </summary>
        private async Task<bool> CheckHasEnoughBatteryAsync(ScheduleDfuRequested dfuRequest, DeviceData deviceData)
        {
            if (!await HasEnoughBatteryAsync(deviceData.DeviceId))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("[{DeviceId}] Device don't have enough battery", dfuRequest.DeviceId);
                }

                PublishDfuStatusChanged(new DfuStatusChanged
                {
                    DfuRequestId = dfuRequest.Id,
                    DeviceId = dfuRequest.DeviceId,
                    ScheduleStatus = DfuStatus.Failed,
                    FailedToStartStatus = DfuFailedToStartEvents.NotEnoughBattery,
                    DfuFileDownloadStatus = DownloadStatus.NotStarted
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null lookup result publishes a Failed status with DeviceNotFound for the request id,
        /// then returns false.
        /// </summary>
        private bool CheckDeviceExists(ScheduleDfuRequested dfuRequest, DeviceData deviceData)
        {
            if (deviceData == null)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("[{DeviceId}] Device could not be found", dfuRequest.DeviceId);
                }

                PublishDfuStatusChanged(new DfuStatusChanged
                {
                    DfuRequestId = dfuRequest.Id,
                    DeviceId = dfuRequest.DeviceId,
                    ScheduleStatus = DfuStatus.Failed,
                    FailedToStartStatus = DfuFailedToStartEvents.DeviceNotFound,
                    DfuFileDownloadStatus = DownloadStatus.NotStarted
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handle get available device firmware request.
        /// </summary>
        /// <param name="requestEvent">The request.</param>
        private void HandleGetAvailableDeviceFirmwareRequest(GetAvailableDeviceFirmwareRequested requestEvent)
        {
            // An unknown device is only logged as a warning, and no response is published for it.
            var device = dfuScheduler.GetDevice(requestEvent.Request.DeviceId);

            if (device == null)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Ignoring request to list all firmware for device. Device {DeviceId} not found!", requestEvent.Request.DeviceId);
                }

                return;
            }

            // The firmware lookup runs without holding this handler, and it is added to
            // tasksTracker so shutdown waits for it up to the configured timeout.
            tasksTracker.Add(HandleGetAvailableDeviceFirmwareRequestAsync(device.LensProductId, device.DeviceId));
        }

        /// <summary>
        /// Publishes every returned version as a Firmware entry, along with the newest version as
        /// the getter reports it. Exceptions from the lookup are not caught here.
        /// </summary>
        private async Task HandleGetAvailableDeviceFirmwareRequestAsync(string lensProductId, string deviceId)
        {
            var (firmwares, newestFirmware) = await firmwareVersionGetter.GetAvailableFirmwareVersions(lensProductId);

            subscription.Publish(new GetAvailableDeviceFirmwareResponse
            {
                Response = new AvailableDeviceFirmware
                {
                    DeviceId = deviceId,
                    FirmwareList = firmwares.Select(v => new Firmware(v)).ToList(),
                    NewestFirmwareVersion = newestFirmware
                }
            });
        }

        /// <summary>
        /// Updates the silent-update entries before publishing. A Completed status finishes the
        /// first entry whose key the scheduler resolves to the reporting device and whose
        /// TargetVersion equals the reported FirmwareVersion exactly; for example, "2.1.0" matches
        /// "2.1.0" but not "v2.1.0". A DeviceAlreadyHasFirmware failure finishes the first matching
        /// entry whatever its version. Every status is then published.
        /// </summary>
        private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
        {
            // Track successful device updates for immediate completion detection
            if (currentStatus.ScheduleStatus == DfuStatus.Completed)
            {
                foreach (var (deviceId, storedPolicyInfo) in deviceSilentUpdatePolicies)
                {
                    var device = dfuScheduler.GetDevice(deviceId);
                    if (device != null && 
                        device.DeviceId == currentStatus.DeviceId && 
                        storedPolicyInfo.TargetVersion == currentStatus.FirmwareVersion)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Silent update for device {DeviceId} to version {Version} completed successfully",
                                deviceId, storedPolicyInfo.TargetVersion);
                        }
                        
                        storedPolicyInfo.SilentUpdatePending = false;
                        storedPolicyInfo.AttemptCount = SilentUpdatePolicyInfo.MaxAttempts; // Mark as completed
                        // One match is enough, because the entries registered together by
                        // HandlePoliciesUpdatePostponeChangedAsync share one instance, so setting
                        // it once covers its other keys.
                        break;
                    }
                }
            }
            // Mark completed when device already has firmware
            else if (currentStatus.ScheduleStatus == DfuStatus.Failed && 
                     currentStatus.FailedToStartStatus == DfuFailedToStartEvents.DeviceAlreadyHasFirmware)
            {
                // ToList takes a snapshot before the loop. The Completed branch above enumerates
                // the ConcurrentDictionary directly, which is also allowed while other threads
                // change it.
                foreach (var (deviceId, storedPolicyInfo) in deviceSilentUpdatePolicies.ToList())
                {
                    var device = dfuScheduler.GetDevice(deviceId);
                    if (device != null && device.DeviceId == currentStatus.DeviceId)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Silent update for device {DeviceId} not needed - device already has target version {Version}",
                                deviceId, storedPolicyInfo.TargetVersion);
                        }
                        
                        storedPolicyInfo.SilentUpdatePending = false;
                        storedPolicyInfo.AttemptCount = SilentUpdatePolicyInfo.MaxAttempts; // Mark as completed
                        break;
                    }
                }
            }
            
            subscription?.Publish(currentStatus);
        }

        /// <summary>
        /// Passes a DFU that the automatic updater wants run now straight to the scheduler. These
        /// requests do not go through the call and battery checks in HandleDfuRequestEventAsync.
        /// </summary>
        private void OnExecuteScheduledDfuRequest(object sender, ScheduleDfuEventArgs e)
        {
            if (dfuScheduler != null)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Executing scheduled dfu for device {DeviceId} now", e.ScheduledDfuData?.DeviceId);
                }

                dfuScheduler.ScheduleDfu(e.ScheduledDfuData);
            }            
        }

        /// <summary>
        /// Passes the request and the scheduler's device to AddOrUpdateDfuDisabledStatusForDevice.
        /// The device is null when the id is unknown. Exceptions are logged and not rethrown.
        /// </summary>
        private void HandleRemoveAllDfuSchedule(RemoveAllDfuScheduleRequested removeDfuSchedule)
        {
            try
            {
                var deviceData = dfuScheduler.GetDevice(removeDfuSchedule.DeviceId);
                automaticFirmwareUpdater.AddOrUpdateDfuDisabledStatusForDevice(removeDfuSchedule, deviceData);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Exception while processing disable dfu request for devices");
                }
            }
        }

        /// <summary>
        /// Turns an update policy into either a silent-update entry or a postponable notice; it is
        /// silent when AllowUpdatePostponeTimes is 0 or the global override is on. For a silent
        /// policy it finds the device, picks the target version, registers one shared entry under
        /// up to three keys and tries an immediate DFU. For a postponable policy it removes any
        /// silent entries and publishes PostponableFirmwareUpdateAvailable.
        /// </summary>
        internal async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged policyUpdate)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Received firmware update policy for device {LensDeviceId}: AllowPostponeTimes={AllowUpdatePostponeTimes}, Version={Version}",
                    policyUpdate.LensDeviceId, policyUpdate.AllowUpdatePostponeTimes, policyUpdate.Version);
            }

            // Determine update type based on policy
            bool isSilentUpdate = policyUpdate.AllowUpdatePostponeTimes == 0 || globalSilentUpdateOverride;
            // use_latest applies only when the policy has no explicit version. For example,
            // UseLatest=true with Version "3.0" still targets 3.0.
            bool isUseLatestPolicy = policyUpdate.UseLatest == true && string.IsNullOrEmpty(policyUpdate.Version);

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Policy for device {LensDeviceId} will be treated as {UpdateType} update (AllowPostponeTimes={AllowPostponeTimes}, GlobalOverride={GlobalOverride}, UseLatest={UseLatest})",
                    policyUpdate.LensDeviceId, isSilentUpdate ? "silent" : "postponable", 
                    policyUpdate.AllowUpdatePostponeTimes, globalSilentUpdateOverride, policyUpdate.UseLatest);
            }

            // Publishes this one policy's result as the current mode. For example,
            // AllowUpdatePostponeTimes 2 with the override off sends SilentDevicesUpdate=false.
            subscription.Publish(new SilentDfuModeChanged() { SilentDevicesUpdate = isSilentUpdate });

            if (isSilentUpdate)
            {
                // Find the device in the DFU scheduler
                var deviceData = dfuScheduler.GetDevice(policyUpdate.DeviceId);
                
                // If device not found with DeviceId, try with LensDeviceId as fallback
                if (deviceData == null && !string.Equals(policyUpdate.DeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    // The LensDeviceId fallback is tried only when it differs from DeviceId
                    // (ignoring case), because an equal id would repeat the lookup that just
                    // failed.
                    deviceData = dfuScheduler.GetDevice(policyUpdate.LensDeviceId);
                    if (deviceData != null && logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Found device using LensDeviceId instead of DeviceId: {LensDeviceId}",
                            policyUpdate.LensDeviceId);
                    }
                }
                
                // If device still not found, try more aggressive fuzzy matching
                if (deviceData == null)
                {
                    // Get all devices and check for partial matches
                    var allDevices = dfuScheduler.GetAllDevices();
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Received silent update policy for device that couldn't be found directly: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                            policyUpdate.DeviceId, policyUpdate.LensDeviceId);
                    }
                    
                    // With an empty scheduler the handler stops here. Otherwise it takes the first
                    // device whose DeviceId or LensDeviceId equals either policy id, ignoring
                    // case.
                    if (allDevices.Any())
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Available devices: {DeviceList}",
                                string.Join(", ", allDevices.Select(d => $"{d.DeviceId}/{d.LensDeviceId}")));
                        }
                        
                        // Try fuzzy matching based on ID similarity
                        var possibleMatch = allDevices.FirstOrDefault(d => 
                            string.Equals(d.LensDeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(d.LensDeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(d.DeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(d.DeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase));
                            
                        if (possibleMatch != null)
                        {
                            deviceData = possibleMatch;
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation("Found device with fuzzy matching: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                                    possibleMatch.DeviceId, possibleMatch.LensDeviceId);
                            }
                        }
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("No devices are currently tracked by the DFU scheduler");
                        }
                        return;
                    }
                }
                
                // If we still don't have device data after all our attempts
                if (deviceData == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Cannot apply silent update policy - device not found using any matching: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                            policyUpdate.DeviceId, policyUpdate.LensDeviceId);
                    }
                    return;
                }
                
                // Starts from the policy's explicit version. For use_latest, the newest version
                // from the firmware getter replaces it, and a failure or an empty answer there
                // ends the handler without touching existing entries.
                string targetVersion = policyUpdate.Version;
                
                // Handle 'use_latest' policy type - get the latest available firmware version
                if (isUseLatestPolicy)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Processing 'use_latest=true' policy for device {DeviceId} (LensProductId: {LensProductId})",
                            deviceData.DeviceId, deviceData.LensProductId);
                    }
                    
                    try
                    {
                        // Get all available firmware versions for this device
                        var (_, newestFirmware) = await firmwareVersionGetter.GetAvailableFirmwareVersions(deviceData.LensProductId);
                        
                        if (string.IsNullOrEmpty(newestFirmware))
                        {
                            if (logger.IsEnabled(LogLevel.Warning))
                            {
                                logger.LogWarning("No firmware versions available for device {DeviceId} with product ID {LensProductId}",
                                    deviceData.DeviceId, deviceData.LensProductId);
                            }
                            return;
                        }
                        
                        targetVersion = newestFirmware;
                        
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Latest available firmware for device {DeviceId} is version {LatestVersion}",
                                deviceData.DeviceId, newestFirmware);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "Failed to get latest available firmware version for device {DeviceId} with product ID {LensProductId}",
                                deviceData.DeviceId, deviceData.LensProductId);
                        }
                        return;
                    }
                }
                
                // A policy without a target version cannot be applied
                if (string.IsNullOrEmpty(targetVersion))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Cannot apply update policy with empty version for device {DeviceId}",
                            deviceData.DeviceId);
                    }
                    // An empty target leaves nothing to install, so the entries stored under the
                    // device's own two ids are removed.
                    RemoveSilentUpdatePoliciesForDevice(deviceData);
                    return;
                }

                // Check if the device already has the target firmware version
                if (!string.IsNullOrEmpty(deviceData.FirmwareVersion) && 
                    IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, targetVersion))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Device {DeviceId} already has the {PolicyType} firmware version {CurrentVersion} (target: {TargetVersion}) - ignoring update policy",
                            deviceData.DeviceId, isUseLatestPolicy ? "latest available" : "requested", 
                            deviceData.FirmwareVersion, targetVersion);
                    }
                    // A device that is already up to date also loses its entries, so the checker
                    // does not keep visiting it.
                    RemoveSilentUpdatePoliciesForDevice(deviceData);
                    return;
                }

                // Store using LensDeviceId from the policy as the master key
                string key = policyUpdate.LensDeviceId;
                // The policy's LensDeviceId is the main key, and the old entry under it decides
                // whether attempts carry over; a target that differs only in letter case counts as
                // the same version. For example, an old target 2.1 at AttemptCount 2 with a new
                // policy for 2.1 keeps 2, leaving one more try. A new policy for 2.2 starts again
                // at 0.
                var existingPolicy = deviceSilentUpdatePolicies.GetValueOrDefault(key);
                
                // Determine if this is a new version or a carry-over from a previous update
                bool isNewVersion = existingPolicy == null || 
                                   !string.Equals(existingPolicy.TargetVersion, targetVersion, 
                                                 StringComparison.OrdinalIgnoreCase);
                
                // For new versions, reset all tracking
                // For existing versions, preserve attempt count but reset other state
                var policy = new SilentUpdatePolicyInfo
                {
                    TargetVersion = targetVersion,
                    SilentUpdatePending = true,
                    LastAttempt = DateTime.MinValue,
                    AttemptCount = isNewVersion ? 0 : (existingPolicy?.AttemptCount ?? 0),
                    DeviceId = deviceData.DeviceId,
                    LensDeviceId = deviceData.LensDeviceId,
                    AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
                };
                
                // Register a silent update for this device under BOTH IDs to handle lookups with either ID
                deviceSilentUpdatePolicies[key] = policy;
                
                // Also add an entry with the DeviceId if it's different from the key
                if (!string.Equals(deviceData.DeviceId, key, StringComparison.OrdinalIgnoreCase))
                {
                    // This is the same instance as the one under key, so an attempt counted
                    // through one id shows through the others.
                    deviceSilentUpdatePolicies[deviceData.DeviceId] = policy;
                }
                
                // Also add an entry with the LensDeviceId from deviceData if it's different
                if (deviceData.LensDeviceId != null && 
                    !string.Equals(deviceData.LensDeviceId, key, StringComparison.OrdinalIgnoreCase))
                {
                    deviceSilentUpdatePolicies[deviceData.LensDeviceId] = policy;
                }
                
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Registered device {LensDeviceId} for silent update to {PolicyType} version {Version} (Attempt count: {AttemptCount})", 
                        key, isUseLatestPolicy ? "latest" : "specific", targetVersion, policy.AttemptCount);
                }

                // Check all conditions that might block an immediate update
                if (await HasEnoughBatteryAsync(deviceData.DeviceId) && 
                    !inCallStatus && 
                    !automaticFirmwareUpdater.BlockUpdates && 
                    !lensDesktopUpdateInProgress &&
                    policy.AttemptCount < SilentUpdatePolicyInfo.MaxAttempts)
                {
                    // All five conditions passed. Battery is tested first and may wait for the
                    // device's first battery report before the call, block, Lens Desktop and
                    // attempt conditions are read.
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Immediately executing silent update for device {DeviceId} as all conditions are met", deviceData.DeviceId);
                    }
                    
                    // Create and schedule a DFU request with SilentUpdate flag set to true
                    var dfuRequest = new ScheduleDfuRequested
                    {
                        Id = Guid.NewGuid(),
                        DeviceId = deviceData.DeviceId,
                        FirmwareVersion = policy.TargetVersion, // Use the actual version we determined above
                        IsTimeToExecuteDfu = true,
                        PolicyRequested = true,
                        SilentUpdate = true // Critical flag to ensure silent update is executed
                    };

                    // Update policy attempt tracking
                    policy.LastAttempt = DateTime.UtcNow;
                    // The attempt is counted before scheduling. A fresh entry goes from 0 to 1; a
                    // carried-over entry at 2 goes to 3, after which the checker treats it as
                    // exhausted.
                    policy.AttemptCount++;
                    
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Scheduling immediate silent update attempt {AttemptCount} of {MaxAttempts} for device {DeviceId} to version {Version}",
                            policy.AttemptCount, SilentUpdatePolicyInfo.MaxAttempts, deviceData.DeviceId, policy.TargetVersion);
                    }
                        
                    // This request goes to the scheduler directly, not through
                    // HandleDfuRequestEventAsync, so that handler's consistency and blocking
                    // checks do not run for it.
                    dfuScheduler.ScheduleDfu(dfuRequest);
                    
                    // Mark as pending no longer needed
                    policy.SilentUpdatePending = false;
                }
                else
                {
                    // Log reason why we're not doing an immediate update
                    string reason = "unknown";
                    // Reasons are tested in the same order as the conditions above. No branch
                    // covers low battery, so a battery shortfall leaves the reason as "unknown".
                    if (inCallStatus || automaticFirmwareUpdater.BlockUpdates)
                        reason = "call in progress";
                    else if (lensDesktopUpdateInProgress)
                        reason = "Lens Desktop update in progress";
                    else if (policy.AttemptCount >= SilentUpdatePolicyInfo.MaxAttempts)
                        reason = "maximum attempts reached";
                        
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Silent update for device {DeviceId} postponed: {Reason}",
                            deviceData.DeviceId, reason);
                    }
                    
                    // If we hit max attempts, ensure proper flag is set
                    if (policy.AttemptCount >= SilentUpdatePolicyInfo.MaxAttempts)
                    {
                        // An entry left pending here is retried by the checker once the blocker
                        // clears. An exhausted entry is switched off instead.
                        policy.SilentUpdatePending = false;
                    }
                }
            }
            else
            {
                // This is a postponable update
                if (clientContextProvider.IsRoom)
                {
                    // Only room clients schedule a postponable policy for the maintenance window,
                    // and only when the device is found by DeviceId. Other clients just get the
                    // notice published below.
                    var deviceData = dfuScheduler.GetDevice(policyUpdate.DeviceId);
                    if (deviceData != null)
                    {
                        // Create a normal update request for maintenance window
                        var dfuRequest = new ScheduleDfuRequested
                        {
                            Id = Guid.NewGuid(),
                            DeviceId = deviceData.DeviceId,
                            FirmwareVersion = policyUpdate.Version,
                            IsTimeToExecuteDfu = false,
                            PolicyRequested = true,
                            SilentUpdate = false
                        };
                        
                        // Schedule to be executed in maintenance window for Room context devices only
                        automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
                        
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Scheduled firmware update for device {DeviceId} to be executed during maintenance window for Room system", deviceData.DeviceId);
                        }
                    }
                }
                
                // Log the postponable update
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Received postponable update policy for device {DeviceId}/{LensDeviceId}: Version={Version}, AllowPostponeTimes={AllowPostponeTimes}",
                        policyUpdate.DeviceId, policyUpdate.LensDeviceId, policyUpdate.Version, policyUpdate.AllowUpdatePostponeTimes);
                }
                
                // Remove any existing silent update policies for this device
                // First via LensDeviceId (master key)
                deviceSilentUpdatePolicies.TryRemove(policyUpdate.LensDeviceId, out _);
                
                // Also remove via DeviceId if we can find the device
                var deviceData2 = dfuScheduler.GetDevice(policyUpdate.DeviceId);
                if (deviceData2 != null)
                {
                    // Remove using device's ID
                    deviceSilentUpdatePolicies.TryRemove(deviceData2.DeviceId, out _);
                    
                    // Remove using LensDeviceId from the device if available
                    if (deviceData2.LensDeviceId != null)
                    {
                        deviceSilentUpdatePolicies.TryRemove(deviceData2.LensDeviceId, out _);
                    }
                }
                
                // Publish the postponable update available event
                subscription.Publish(new PostponableFirmwareUpdateAvailable
                {
                    DeviceId = policyUpdate.DeviceId,
                    LensDeviceId = policyUpdate.LensDeviceId,
                    Version = policyUpdate.Version,
                    AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
                });
                
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Published postponable firmware update notification for device {DeviceId}/{LensDeviceId}",
                        policyUpdate.DeviceId, policyUpdate.LensDeviceId);
                }
            }
        }

        /// <summary>
        /// Helper method to remove silent update policies for both DeviceId and LensDeviceId
        /// </summary>
        private void RemoveSilentUpdatePoliciesForDevice(DeviceData? deviceData)
        {
            // Removes only the entries stored under the device's own DeviceId and LensDeviceId. A
            // null device or an empty id is skipped.
            if (deviceData == null)
                return;
                
            // Remove using device ID
            if (!string.IsNullOrEmpty(deviceData.DeviceId))
            {
                deviceSilentUpdatePolicies.TryRemove(deviceData.DeviceId, out _);
            }
            
            // Remove using LensDeviceId
            if (!string.IsNullOrEmpty(deviceData.LensDeviceId))
            {
                deviceSilentUpdatePolicies.TryRemove(deviceData.LensDeviceId, out _);
            }
        }

        /// <summary>
        /// Gets all active device data.
        /// </summary>
        /// <returns>List of device data.</returns>
        public IReadOnlyList<DeviceData> GetAllDevices()
        {
            // Returns the scheduler's current device list unchanged.
            return dfuScheduler.GetAllDevices();
        }
        
        /// <summary>
        /// Background task that checks for pending silent updates and attempts to install them during non-call hours
        /// </summary>
        /// <param name="cancellationToken">Used to cancel the background task</param>
        private async Task RunSilentUpdateCheckerAsync(CancellationToken cancellationToken)
        {
            // Waits the initial delay once, then loops: each pass runs
            // CheckForPendingSilentUpdatesAsync and then sleeps for the check interval. After an
            // error, the next pass comes after a third of the interval; for example, 30 minutes
            // gives a 10-minute retry. A cancellation during a pass or a sleep ends the loop
            // through the filtered catch.
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting silent update checker background task, waiting {DelayInSeconds} seconds before first check", dfuOptions.SilentUpdateInitialDelayInSeconds);
            }

            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), cancellationToken);

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Silent update checker initial delay completed, beginning periodic checks");
            }
                
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Performing silent update check for all registered devices");
                    }

                    await CheckForPendingSilentUpdatesAsync();

                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Silent update check completed, waiting {IntervalInMinutes} minutes until next check", dfuOptions.SilentUpdateCheckIntervalInMinutes);
                    }
                    await Task.Delay(TimeSpan.FromMinutes(dfuOptions.SilentUpdateCheckIntervalInMinutes), cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Silent update checker task cancelled");
                    }
                    break;
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Error in silent update checker");
                    }
                    
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Silent update checker encountered an error, retrying in {RetryIntervalInMinutes} minutes", 
                            dfuOptions.SilentUpdateCheckIntervalInMinutes / 3d);
                    }
                    // Dividing by 3d keeps the fraction, so a 5-minute interval retries after
                    // about 1.67 minutes instead of 1.
                    await Task.Delay(TimeSpan.FromMinutes(dfuOptions.SilentUpdateCheckIntervalInMinutes / 3d), cancellationToken);
                }
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Silent update checker background task exited");
            }
        }

        /// <summary>
        /// Checks for pending silent updates that meet criteria (not in a call, etc.)
        /// and attempts to execute them during non-call hours
        /// </summary>
        internal async Task CheckForPendingSilentUpdatesAsync()
        {
            // Runs one pass over every stored entry, and returns early while a call, an updater
            // block or a Lens Desktop update is active. An entry is skipped if it is exhausted or
            // its device isn't connected. It is finished if the device already has the target.
            // Without the override, it is also skipped if it isn't pending or was tried less than
            // 10 minutes ago. Each remaining device gets one TryExecuteSilentUpdateAsync call.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Checking for pending silent updates, policy count: {PolicyCount}, globalOverride: {GlobalOverride}",
                    deviceSilentUpdatePolicies.Count, globalSilentUpdateOverride);
            }
            
            // Skip if device is in a call - check system-wide call status
            if (inCallStatus)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("System is in an active call (system status). Postponing all silent DFU checks");
                }
                return;
            }
            
            if (automaticFirmwareUpdater.BlockUpdates)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("System is in an active call (updater status). Postponing all silent DFU checks");
                }
                return;
            }
            
            // Skip if Lens Desktop update is in progress
            if (lensDesktopUpdateInProgress)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Lens Desktop update is in progress. Postponing all silent DFU checks");
                }
                return;
            }
            
            int updatesAttempted = 0;
            int updatesSkipped = 0;
            int devicesUpToDate = 0;
            int devicesMissing = 0;
            // Tracks DeviceIds already handled, because one entry is often stored under several
            // keys and the map loop would otherwise reach the same device more than once in a
            // pass.
            var processedDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // Get all connected devices first - to improve lookup performance
            var connectedDevices = dfuScheduler.GetAllDevices();
            // Maps both ids of each connected device to that device, ignoring case, so a key of
            // either kind resolves with one lookup. A key that matches neither is counted as a
            // device not found.
            var deviceLookupMap = new Dictionary<string, DeviceData>(StringComparer.OrdinalIgnoreCase);
            
            // Create lookup dictionary using both DeviceId and LensDeviceId as keys
            foreach (var device in connectedDevices)
            {
                if (!string.IsNullOrEmpty(device.DeviceId))
                {
                    deviceLookupMap[device.DeviceId] = device;
                }
                
                if (!string.IsNullOrEmpty(device.LensDeviceId))
                {
                    deviceLookupMap[device.LensDeviceId] = device;
                }
            }
            
            // Enumerating the ConcurrentDictionary while handlers add or remove entries is
            // allowed. A pass may or may not see such changes.
            foreach (var (deviceKey, policyInfo) in deviceSilentUpdatePolicies)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Checking silent update policy for device {DeviceId}: TargetVersion={TargetVersion}, AttemptCount={AttemptCount}, LastAttempt={LastAttempt}, SilentUpdatePending={SilentUpdatePending}, GlobalOverride={GlobalOverride}",
                        deviceKey, policyInfo.TargetVersion, policyInfo.AttemptCount, policyInfo.LastAttempt, policyInfo.SilentUpdatePending, globalSilentUpdateOverride);
                }
                
                // Check if we've exceeded max attempts
                if (policyInfo.AttemptCount >= SilentUpdatePolicyInfo.MaxAttempts)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Silent update for device {DeviceId} to version {Version} has reached max attempts {MaxAttempts} - skipping",
                            deviceKey, policyInfo.TargetVersion, SilentUpdatePolicyInfo.MaxAttempts);
                    }
                    
                    // Mark as not pending if we've exceeded max attempts
                    policyInfo.SilentUpdatePending = false;
                    updatesSkipped++;
                    continue;
                }
                
                // Try to find the device by both ID types
                DeviceData? deviceInfo = null;
                
                // Check in lookup map first - much faster
                if (deviceLookupMap.TryGetValue(deviceKey, out var device))
                {
                    deviceInfo = device;
                }
                
                // If device is not found in DFU scheduler, we can't do anything
                if (deviceInfo == null)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Skipping silent update check for device {DeviceId} - device not found", deviceKey);
                    }
                    devicesMissing++;
                    continue;
                }
                
                // Check if the device already has the target firmware version
                if (!string.IsNullOrEmpty(deviceInfo.FirmwareVersion) && 
                    !string.IsNullOrEmpty(policyInfo.TargetVersion) && 
                    IsTargetVersionAlreadyInstalled(deviceInfo.FirmwareVersion, policyInfo.TargetVersion))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} (target: {TargetVersion}) - marking update as completed",
                            deviceKey, deviceInfo.FirmwareVersion, policyInfo.TargetVersion);
                    }
                    
                    // Mark as completed - update not needed
                    policyInfo.SilentUpdatePending = false;
                    // Setting MaxAttempts marks the entry finished, so later passes drop it at the
                    // first test in this loop.
                    policyInfo.AttemptCount = SilentUpdatePolicyInfo.MaxAttempts; // Prevent further retries
                    devicesUpToDate++;
                    continue;
                }
                
                // Check silent update conditions (considering override)
                var timeSinceLastAttempt = DateTime.UtcNow - policyInfo.LastAttempt;
                // True when fewer than 10 minutes have passed since LastAttempt, which means the
                // cooldown is still running. For example, an attempt 4 minutes ago gives true, and
                // without the override the entry is skipped. LastAttempt = MinValue gives a very
                // large span and false.
                bool cooldownElapsed = timeSinceLastAttempt < TimeSpan.FromMinutes(10);
                
                if ((!globalSilentUpdateOverride && (!policyInfo.SilentUpdatePending || cooldownElapsed)))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        if (!policyInfo.SilentUpdatePending)
                        {
                            logger.LogDebug("Skipping silent update for device {DeviceId} - update not pending (Override: {Override})", 
                                deviceKey, globalSilentUpdateOverride);
                        }
                        else
                        {
                            logger.LogDebug("Skipping silent update for device {DeviceId} - attempted too recently (last attempt: {LastAttempt}, Override: {Override})",
                                deviceKey, policyInfo.LastAttempt, globalSilentUpdateOverride);
                        }
                    }
                    updatesSkipped++;
                    continue;
                }
                
                // If we get here, one of our conditions was met
                if (globalSilentUpdateOverride && !policyInfo.SilentUpdatePending)
                {
                    // With the override on, neither the pending flag nor the cooldown stops the
                    // attempt, and a non-pending entry is set back to pending before the call
                    // below.
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Forcing silent update for device {DeviceId} due to global override, despite not being pending", deviceKey);
                    }
                    
                    // Set policy to pending to ensure it gets processed by TryExecuteSilentUpdateAsync
                    policyInfo.SilentUpdatePending = true;
                }
                
                // Check if we can do cooldown normally (only if not overriding)
                if (!globalSilentUpdateOverride && (DateTime.UtcNow - policyInfo.LastAttempt) < TimeSpan.FromMinutes(10))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Skipping update for device {DeviceId} - cooldown period active (last attempt: {LastAttempt})",
                            deviceKey, policyInfo.LastAttempt);
                    }
                    updatesSkipped++;
                    continue;
                }
                
                // HashSet.Add returns false for a DeviceId already handled in this pass, so a
                // second key for the same device is counted as skipped.
                if (!processedDeviceIds.Add(deviceInfo.DeviceId))
                {
                    updatesSkipped++;
                    continue;
                }
                
                if (logger.IsEnabled(LogLevel.Information))
                {
                    string reason = globalSilentUpdateOverride ? "override enabled" : "conditions met";
                    logger.LogInformation("Attempting silent update for device {DeviceId} - {Reason}", deviceKey, reason);
                }
                
                // Try to execute the update
                await TryExecuteSilentUpdateAsync(deviceInfo);
                // Counted as attempted even when TryExecuteSilentUpdateAsync returns early, for
                // example on low battery or when the device is no longer found.
                updatesAttempted++;
            }
            
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Silent update check completed: {UpdatesAttempted} updates attempted, {UpdatesSkipped} skipped, {DevicesUpToDate} up-to-date, " +
                    "{DevicesMissing} devices not found",
                    updatesAttempted, updatesSkipped, devicesUpToDate, devicesMissing);
            }
        }
        
        /// <summary>
        /// Last step before a silent DFU. It checks the call, updater-block and Lens Desktop flags
        /// again and requires sufficient battery. It finds the entry by DeviceId or LensDeviceId
        /// and refuses exhausted or already-satisfied entries. It then stamps LastAttempt, counts
        /// the attempt unless forceImmediate is set, and schedules a silent request directly on
        /// dfuScheduler. Errors are logged, not rethrown.
        /// </summary>
        private async Task TryExecuteSilentUpdateAsync(DeviceData? deviceUpdateInfo, bool forceImmediate = false)
        {
            if (deviceUpdateInfo == null)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Cannot perform silent update - device data is null");
                }
                return;
            }
            
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Attempting to execute silent update for device {DeviceId}, GlobalOverride: {Override}, ForceImmediate: {ForceImmediate}",
                    deviceUpdateInfo.DeviceId, globalSilentUpdateOverride, forceImmediate);
            }
                
            try
            {
                // Perform second check for call status before executing
                if (inCallStatus)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("System is in an active call (system status). Postponing silent update for device {DeviceId}",
                            deviceUpdateInfo.DeviceId);
                    }
                    return;
                }

                if (automaticFirmwareUpdater.BlockUpdates)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("System is in an active call (updater status). Postponing silent update for device {DeviceId}",
                            deviceUpdateInfo.DeviceId);
                    }
                    return;
                }
                
                // Check if Lens Desktop update is in progress
                if (lensDesktopUpdateInProgress)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Lens Desktop update is in progress. Postponing silent update for device {DeviceId}",
                            deviceUpdateInfo.DeviceId);
                    }
                    return;
                }

                // Check battery level - must be sufficient even in override mode
                if (!await HasEnoughBatteryAsync(deviceUpdateInfo.DeviceId))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("[{DeviceId}] Don't have enough battery to execute DFU, cannot perform DFU",
                            deviceUpdateInfo.DeviceId);
                    }
                    return;
                }
                
                // Find the policy using either the device ID or LensDeviceId
                SilentUpdatePolicyInfo? policy = null;
                
                // First try direct lookup by device ID, then by LensDeviceId
                if (!deviceSilentUpdatePolicies.TryGetValue(deviceUpdateInfo.DeviceId, out policy) && 
                    !string.IsNullOrEmpty(deviceUpdateInfo.LensDeviceId) &&
                    !deviceSilentUpdatePolicies.TryGetValue(deviceUpdateInfo.LensDeviceId, out policy))
                {
                    // If still not found, do a slower but more thorough search across the dictionary
                    var matchingKey = deviceSilentUpdatePolicies.Keys
                        .FirstOrDefault(k => 
                            string.Equals(k, deviceUpdateInfo.DeviceId, StringComparison.OrdinalIgnoreCase) || 
                            (!string.IsNullOrEmpty(deviceUpdateInfo.LensDeviceId) && 
                             string.Equals(k, deviceUpdateInfo.LensDeviceId, StringComparison.OrdinalIgnoreCase)));
                             
                    // The scan is reached only when both direct lookups fail and LensDeviceId is
                    // non-empty. With an empty LensDeviceId the condition short-circuits, and
                    // policy stays null from the failed DeviceId lookup.
                    if (matchingKey != null)
                    {
                        policy = deviceSilentUpdatePolicies[matchingKey];
                    }
                }
                
                // If still not found, bail out
                if (policy == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Silent update failed - no policy found for device {DeviceId} (LensDeviceId: {LensDeviceId})",
                            deviceUpdateInfo.DeviceId, deviceUpdateInfo.LensDeviceId);
                    }
                    return;
                }
                
                // Check if we've exceeded max attempts
                if (policy.AttemptCount >= SilentUpdatePolicyInfo.MaxAttempts)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Silent update for device {DeviceId} has already been attempted {AttemptCount} times and won't be tried again",
                            deviceUpdateInfo.DeviceId, policy.AttemptCount);
                    }
                    
                    // Ensure proper flag is set
                    policy.SilentUpdatePending = false;
                    return;
                }
                
                // Get the current DeviceData from the scheduler, making sure we're using the correct ID
                var deviceData = dfuScheduler.GetDevice(deviceUpdateInfo.DeviceId);
                
                // The device is fetched again by DeviceId because the data passed in may have been
                // captured earlier, for example in the checker's lookup map.
                if (deviceData == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Cannot perform silent update - device {DeviceId} no longer found",
                            deviceUpdateInfo.DeviceId);
                    }
                    return;
                }
                
                // Double-check if the device already has the target firmware version (it might have been updated since)
                if (!string.IsNullOrEmpty(deviceData.FirmwareVersion) && 
                    !string.IsNullOrEmpty(policy.TargetVersion) && 
                    IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, policy.TargetVersion))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} (target: {TargetVersion}) - marking update as completed",
                            deviceUpdateInfo.DeviceId, deviceData.FirmwareVersion, policy.TargetVersion);
                    }
                    
                    // Mark as completed - update not needed
                    policy.SilentUpdatePending = false;
                    policy.AttemptCount = SilentUpdatePolicyInfo.MaxAttempts; // Prevent further retries
                    return;
                }
                
                // Update attempt count only if this is not a forced immediate execution
                policy.LastAttempt = DateTime.UtcNow;
                
                // For immediate execution (e.g. right after requesting update), don't increment counter yet
                if (!forceImmediate)
                {
                    // Calls with forceImmediate get LastAttempt stamped but no count. For example,
                    // an entry at 1 stays at 1 after a run started by a mode change, so those runs
                    // don't use up one of the three attempts.
                    policy.AttemptCount++;
                }
                
                if (logger.IsEnabled(LogLevel.Information))
                {
                    if (globalSilentUpdateOverride)
                    {
                        logger.LogInformation("Silent update with override for device {DeviceId} to version {Version}, attempt {AttemptCount} of {MaxAttempts}",
                            deviceUpdateInfo.DeviceId, policy.TargetVersion, policy.AttemptCount, SilentUpdatePolicyInfo.MaxAttempts);
                    }
                    else if (forceImmediate)
                    {
                        logger.LogInformation("Immediate silent update for device {DeviceId} to version {Version}, attempt {AttemptCount} of {MaxAttempts}",
                            deviceUpdateInfo.DeviceId, policy.TargetVersion, policy.AttemptCount, SilentUpdatePolicyInfo.MaxAttempts);
                    }
                    else
                    {
                        logger.LogInformation("Silent update attempt {AttemptCount} of {MaxAttempts} for device {DeviceId} to version {Version}",
                            policy.AttemptCount, SilentUpdatePolicyInfo.MaxAttempts, deviceUpdateInfo.DeviceId, policy.TargetVersion);
                    }
                }
                
                // Create and schedule DFU execution with SilentUpdate flag
                var dfuRequest = new ScheduleDfuRequested
                {
                    Id = Guid.NewGuid(),
                    DeviceId = deviceUpdateInfo.DeviceId, // Use the original device ID
                    FirmwareVersion = policy.TargetVersion,
                    IsTimeToExecuteDfu = true,
                    PolicyRequested = true,
                    SilentUpdate = true
                };
                
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Scheduling silent DFU execution for device {DeviceId}, RequestId={RequestId}, version={TargetVersion}",
                        deviceUpdateInfo.DeviceId, dfuRequest.Id, policy.TargetVersion);
                }
                
                // Scheduled directly, without going through HandleDfuRequestEventAsync, so the
                // request-level checks in that handler do not run for it.
                dfuScheduler.ScheduleDfu(dfuRequest);
                
                // Update policy status
                policy.SilentUpdatePending = false;
                
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Silent update scheduled for device {DeviceId}, policy marked as not pending",
                        deviceUpdateInfo.DeviceId);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error trying to execute silent update for device {DeviceId} (LensDeviceId: {LensDeviceId})",
                        deviceUpdateInfo.DeviceId, deviceUpdateInfo.LensDeviceId);
                }
            }
        }
        
        /// <summary>
        /// Polls every 0.5 seconds until a battery report exists for the device, then returns the
        /// stored flag. There is no timeout; only cancelling gracefulShutdownToken ends the wait,
        /// because Task.Delay then throws.
        /// </summary>
        private async Task<bool> HasEnoughBatteryAsync(string deviceId)
        {
            var awaitBatteryUpdateRetryInSeconds = 0.5;
            while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId))
            {
                await Task.Delay(TimeSpan.FromSeconds(awaitBatteryUpdateRetryInSeconds), gracefulShutdownToken);
            }

            return DeviceIdDfuBatterySufficiencyPairs[deviceId];
        }

        /// <summary>
        /// Returns true only when VersionsHelper.Compare reports equality after
        /// TrimPrecedingLetterVFromVersionString has been applied to both strings. Any other
        /// result, higher or lower, allows the DFU. An ArgumentException also returns false, and
        /// other exceptions propagate to the caller.
        /// </summary>
        private bool IsTargetVersionAlreadyInstalled(string currentVersion, string targetVersion)
        {
            try
            {
                // Trim leading 'v' if present
                var cleanCurrentVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentVersion);
                var cleanTargetVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(targetVersion);
                
                // Any non-zero comparison result means the device has a different version
                // and we should apply the update, regardless of direction (upgrade or downgrade)
                int versionComparison = VersionsHelper.Compare(cleanCurrentVersion, cleanTargetVersion);
                
                // Only skip if the versions are exactly the same
                if (versionComparison == 0)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Device has exactly the requested firmware version: {CurrentVersion} matches {TargetVersion}", 
                            currentVersion, targetVersion);
                    }
                    return true;
                }
                
                // Otherwise - always proceed with the update, whether upgrade or downgrade
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    // A positive result means the current version is the higher one, so moving to
                    // the target is labelled a downgrade. This affects only the log text.
                    string direction = versionComparison > 0 ? "downgrade" : "upgrade";
                    logger.LogDebug("Device firmware {Direction} will be allowed: current {CurrentVersion} to target {TargetVersion}",
                        direction, currentVersion, targetVersion);
                }
                return false;
            }
            catch (ArgumentException ex)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(ex, "Failed to compare versions ({CurrentVersion} vs {TargetVersion}) - assuming different versions",
                        currentVersion, targetVersion);
                }
                // In case of version comparison error, assume it's not installed
                return false;
            }
        }

        /// <summary>
        /// Applies a silent mode change. It stores the device override in memory and saves both
        /// override flags, then announces the new mode. Every stored entry is reset: pending with
        /// LastAttempt cleared when enabling, not pending when disabling. When enabled and not
        /// blocked, updates run at once. Finally it sets automaticFirmwareUpdater.DisableUpdate to
        /// the opposite of the enabled state and publishes that.
        /// </summary>
        internal async Task HandleSilentUpdateModeChangeRequested(SilentUpdateModeChangeRequested silentUpdateModeChangeRequested)
        {
            // Read existing settings from database
            var silentUpdateSettings = database.Read<SilentUpdateSettings>(silentUpdateSettingsKeyName, constantsOptions.DfuProgramDataPath)
                ?? new SilentUpdateSettings();

            // Store state for comparison
            var previousSilentUpdateState = globalSilentUpdateOverride;

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Processing silent update mode change: SilentDevicesUpdate={SilentDevicesUpdate}, SilentAppUpdate={SilentAppUpdate} (previous GlobalSilentUpdateOverride={PreviousOverride})",
                    silentUpdateModeChangeRequested.SilentDevicesUpdate, silentUpdateModeChangeRequested.SilentAppUpdate, previousSilentUpdateState);
            }

            // Update global override for device firmware silent update
            globalSilentUpdateOverride = silentUpdateModeChangeRequested.SilentDevicesUpdate;

            // Update settings object
            silentUpdateSettings.GlobalSilentDevicesUpdateOverride = silentUpdateModeChangeRequested.SilentDevicesUpdate;
            // Both flags are saved from the request, but only the device flag changes behaviour in
            // this class.
            silentUpdateSettings.GlobalSilentAppUpdateOverride = silentUpdateModeChangeRequested.SilentAppUpdate;

            // Save to database
            database.Save(silentUpdateSettings, silentUpdateSettingsKeyName, constantsOptions.DfuProgramDataPath);
            
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Saved silent update settings: DevicesOverride={DevicesOverride}, AppOverride={AppOverride}",
                    silentUpdateSettings.GlobalSilentDevicesUpdateOverride, silentUpdateSettings.GlobalSilentAppUpdateOverride);
            }
            
            // Determine if silent updates are now enabled
            bool silentUpdatesEnabled = silentUpdateModeChangeRequested.SilentDevicesUpdate || globalSilentUpdateOverride;

            // globalSilentUpdateOverride was just set from SilentDevicesUpdate, so
            // silentUpdatesEnabled above equals that request flag.
            subscription.Publish(new SilentDfuModeChanged() { SilentDevicesUpdate = globalSilentUpdateOverride });
            
            // IMPORTANT: Reset ALL existing device silent update policies based on the new mode
            // First, collect the count of devices that will have updates enabled
            int devicesWithUpdatesEnabled = 0;
            
            // Track devices with pending updates to process after updating all policies
            var devicesPendingImmediateUpdate = new List<DeviceData>();
            
            // Get all connected devices first
            var connectedDevices = dfuScheduler.GetAllDevices();
            // Built the same way as in CheckForPendingSilentUpdatesAsync, mapping both ids of each
            // connected device.
            var deviceLookupMap = new Dictionary<string, DeviceData>(StringComparer.OrdinalIgnoreCase);
            
            // Build lookup map of all devices
            foreach (var device in connectedDevices)
            {
                if (!string.IsNullOrEmpty(device.DeviceId))
                {
                    deviceLookupMap[device.DeviceId] = device;
                }
                
                if (!string.IsNullOrEmpty(device.LensDeviceId))
                {
                    deviceLookupMap[device.LensDeviceId] = device;
                }
            }
            
            // If silent updates are being enabled, reset ALL device policies to pending
            if (silentUpdatesEnabled)
            {
                // Exhausted entries are reset too and become pending, but their AttemptCount is
                // kept, so the next checker pass skips them and switches them off again. Clearing
                // LastAttempt removes any cooldown. Only connected, non-exhausted devices are
                // queued for the immediate run.
                foreach (var deviceKey in deviceSilentUpdatePolicies.Keys)
                {
                    if (deviceSilentUpdatePolicies.TryGetValue(deviceKey, out var policy))
                    {
                        // We need to reset ALL policies, not just ones that aren't maxed out
                        bool wasPending = policy.SilentUpdatePending;
                        policy.SilentUpdatePending = true;
                        policy.LastAttempt = DateTime.MinValue;
                        // The counter counts keys, so a device whose entry sits under three ids
                        // adds 3.
                        devicesWithUpdatesEnabled++;
                        
                        // If device is connected and has updates pending, track it for immediate update
                        if (deviceLookupMap.TryGetValue(deviceKey, out var deviceData) && 
                            policy.AttemptCount < SilentUpdatePolicyInfo.MaxAttempts &&
                            !devicesPendingImmediateUpdate.Contains(deviceData))
                        {
                            devicesPendingImmediateUpdate.Add(deviceData);
                        }
                        
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Enabled silent updates for device {DeviceId}: SilentUpdatePending changed from {PreviousPending} to {NewPending}",
                                deviceKey, wasPending, policy.SilentUpdatePending);
                        }
                    }
                }
            }
            else
            {
                // If silent updates are disabled globally, explicitly turn off all policies
                foreach (var deviceKey in deviceSilentUpdatePolicies.Keys)
                {
                    if (deviceSilentUpdatePolicies.TryGetValue(deviceKey, out var policy))
                    {
                        // Disable silent updates
                        bool wasPending = policy.SilentUpdatePending;
                        policy.SilentUpdatePending = false;
                        // This branch increments the same counter for entries it switches off, so
                        // the log reports the number of keys touched in either direction.
                        devicesWithUpdatesEnabled++;
                        
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Disabled silent updates for device {DeviceId}: SilentUpdatePending changed from {PreviousPending} to {NewPending}",
                                deviceKey, wasPending, policy.SilentUpdatePending);
                        }
                    }
                }
            }
            
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Updated {PolicyCount} device policies with new silent update settings", devicesWithUpdatesEnabled);
            }
            
            // Check for devices that should be updated immediately
            if (silentUpdatesEnabled && !automaticFirmwareUpdater.BlockUpdates && !lensDesktopUpdateInProgress)
            {
                // The in-call flag isn't tested here, but TryExecuteSilentUpdateAsync and
                // CheckForPendingSilentUpdatesAsync both test it before scheduling anything.
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Silent updates enabled and no blocking conditions - checking for pending updates now");
                }
                
                // Process devices with pending updates first
                if (devicesPendingImmediateUpdate.Count > 0)
                {
                    // Runs with forceImmediate skip the pending and cooldown filters of the
                    // periodic pass and don't count an attempt.
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Immediately executing silent updates for {DeviceCount} devices", devicesPendingImmediateUpdate.Count);
                    }
                    
                    // A device reached by more than one policy key is listed only once, so it
                    // gets a single run here.
                    foreach (var deviceData in devicesPendingImmediateUpdate)
                    {
                        // Execute the device update immediately, bypassing the time check for override mode
                        await TryExecuteSilentUpdateAsync(deviceData, forceImmediate: true);
                    }
                }
                else
                {
                    // Otherwise trigger a check for pending updates
                    await CheckForPendingSilentUpdatesAsync();
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    // BlockUpdates is tested first and Lens Desktop second, the same order as the
                    // condition above. A disabled mode falls through to the last message.
                    if (automaticFirmwareUpdater.BlockUpdates)
                    {
                        logger.LogInformation("Silent updates enabled but system is currently in a call - will check for updates later");
                    }
                    else if (lensDesktopUpdateInProgress)
                    {
                        logger.LogInformation("Silent updates enabled but Lens Desktop update is in progress - will check for updates later");
                    }
                    else
                    {
                        logger.LogInformation("Silent updates disabled - no immediate update check needed");
                    }
                }
            }

            // Update automatic firmware updater based on silent update settings
            // DisableUpdate should be true when silent updates are disabled
            var previousDisableUpdate = automaticFirmwareUpdater.DisableUpdate;
            // Enabling silent device updates also enables the automatic updater, and disabling
            // them disables it; for example, SilentDevicesUpdate=false sets DisableUpdate=true.
            // This replaces any DisableMTRUpdate value from the schedule settings until those
            // settings are applied again.
            automaticFirmwareUpdater.DisableUpdate = !silentUpdatesEnabled;

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Updated AutomaticFirmwareUpdater.DisableUpdate from {PreviousDisableUpdate} to {NewDisableUpdate}",
                    previousDisableUpdate, automaticFirmwareUpdater.DisableUpdate);
            }

            // Publish ApplicationSettingsUpdated event to notify other components about the change
            subscription.Publish(new ApplicationSettingsUpdated() 
            { 
                DisableSoftwareUpdate = automaticFirmwareUpdater.DisableUpdate 
            });

            // Only DisableSoftwareUpdate is set in the message just published. Its window fields
            // keep their defaults, unlike the Hub message in SetAutomaticUpdateSettings.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Published ApplicationSettingsUpdated with DisableSoftwareUpdate={DisableSoftwareUpdate}",
                    automaticFirmwareUpdater.DisableUpdate);
            }
        }
    }
}
