/*
 * Tracks a postpone record for each update component and runs software updates for it, either by
 * telling users an update is available or by installing silently. Policy, registration, postpone
 * and mode-change events arrive through the constructor's subscriptions and create or refresh
 * entries in ComponentIdPostponeDataPairs. The dictionary is written back to the object database
 * after most changes. Check requests first wait for policyReceived, then publish
 * NewestSoftwareVersionRetrieved with warning flags. Silent installs start from the policy
 * handler, from the end of a call or device DFU, or from a periodic loop begun in ExecuteAsync.
 * All of these meet in ExecuteUpdateIfNewer, which applies a delay, a cooldown, a version
 * comparison and the call and DFU gates before calling softwareUpdateHandler. The callInProgress,
 * dfuInProgress and globalSilentUpdateOverride flags are shared by every handler and gate every
 * silent path.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary>
/// The handlers registered in the constructor and the tasks started from them all read and write
/// the fields below. The dictionaries are concurrent collections, while the flags are plain fields.
/// </summary>
public class LensDesktopSoftwareUpdateBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Keyed by component id. It is loaded once in the constructor and saved whole by
    /// TrySavePostponeDFUData. Most code indexes it directly, so those callers first check that the
    /// key exists or iterate its own entries.
    /// </summary>
    public ConcurrentDictionary<string, PostponeUpdateData> ComponentIdPostponeDataPairs { get; private set; }

    /// <summary>
    /// Maps an application id, compared case-insensitively, to its component id. Only
    /// HandleApplicationDeviceRegistered adds entries, and none are removed here. The policy
    /// handler uses this map to turn a policy's LensDeviceId into a component key.
    /// </summary>
    public ConcurrentDictionary<string, string> ApplicationRegisteredLensCloudIds { get; private set; } =
        new(StringComparer.OrdinalIgnoreCase);

    private bool isDisposed;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ISystemDatabase systemDatabase;
    private readonly IObjectDatabase objectDatabase;
    private readonly ISoftwareUpdateHandler softwareUpdateHandler;
    private readonly IEventAwaiter policyAwaiter;
    private readonly DfuOptions dfuOptions;
    /// <summary>
    /// Passed to ExecuteSoftwareUpdateAsync as its download timeout, in minutes.
    /// </summary>
    private const int TimeoutInMinutesForDownload = 20;
    private const string PolicyReceivedEventName = "Policy received";
    /// <summary>
    /// Starts unset. It is set once a policy has been applied, once a silent mode change is
    /// applied, or after a policy wait times out. Check requests wait on it through policyAwaiter.
    /// </summary>
    private readonly ManualResetEventSlim policyReceived = new ManualResetEventSlim(false);
    /// <summary>
    /// Bundles policyReceived with the configured maximum wait and retry interval, and is reused
    /// for every policy wait.
    /// </summary>
    private readonly AwaitForEventData awaitForEventData;
    private readonly string postponeSoftwareUpdateKeyName = "PostponeLDUpdateData";
    private readonly string databaseKeyDirectory;
    /// <summary>
    /// Number of hours added to UtcNow each time a user postpones, read from DfuOptions.
    /// </summary>
    private readonly double postponeSoftwareUpdateInHours;
    private readonly string lensControlServicePid;
    private readonly string silentUpdateSettingsKeyName = "SilentUpdateSettings";
    /// <summary>
    /// When true, registering an application does not publish the default postpone times.
    /// </summary>
    private readonly bool isRoom;
    /// <summary>
    /// When true, the allowed postpone count is forced to 0, which turns every policy into a silent
    /// install. It is loaded from the stored silent settings and replaced by
    /// SilentUpdateModeChangeRequested.
    /// </summary>
    private bool globalSilentUpdateOverride;
    private readonly ConstantsOptions constantsOptions = new();
    /// <summary>
    /// Mirrors InCallUpdated.IsInCall. While it is true, silent installs are held back. When it
    /// changes to false, a silent check can start.
    /// </summary>
    private bool callInProgress = false;
    /// <summary>
    /// Set and cleared from DfuStatusChanged. It holds silent installs back in the same way as
    /// callInProgress.
    /// </summary>
    private bool dfuInProgress = false;
    /// <summary>
    /// Used as a flag, not waited on. IsSoftwareCheckCurrentlyRunning sets it, and the check's
    /// finally block resets it, so a second check that arrives meanwhile returns at once.
    /// </summary>
    private readonly ManualResetEventSlim softwareVersionCheckAlreadyRunning = new ManualResetEventSlim(false);

    // New field for tracking last update time
    private readonly string lastLensDesktopUpdateTimeKey = "LastLensDesktopUpdateTimeData";

    /// <summary>
    /// Persisted under lastLensDesktopUpdateTimeKey. ExecuteUpdateIfNewer stores the UTC time just
    /// before an install and reads it back to enforce its cooldown.
    /// </summary>
    private class LastLensDesktopUpdateTimeData
    {
        public DateTime UpdateDateTime { get; set; }
    }

    #region LensControlDesktopSoftwareUpdateService
    /// <summary>
    /// Wires nine event handlers, loads the stored postpone records and silent settings, and
    /// prepares the policy wait data. All subscriptions are registered before the stored settings
    /// are published.
    /// </summary>
    public LensDesktopSoftwareUpdateBackgroundService(ILogger<LensDesktopSoftwareUpdateBackgroundService> logger,
        IOptions<ConstantsOptions> constantsOptions, IOptions<ServiceOptions> serviceOptions,
        IOptions<DfuOptions> dfuOptions, IFirmwareVersionGetter firmwareVersionGetter,
        IBus eventBus, ISystemDatabase systemDatabase, IObjectDatabase objectDatabase,
        ISoftwareUpdateHandler softwareUpdateHandler, IClientContextProvider clientContextProvider,
        IServiceProvider serviceProvider)
        : base(logger, nameof(LensDesktopSoftwareUpdateBackgroundService), eventBus)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.systemDatabase = systemDatabase;
        this.serviceOptions = serviceOptions;
        this.objectDatabase = objectDatabase;
        this.softwareUpdateHandler = softwareUpdateHandler;
        // IEventAwaiter is resolved from the service provider when the service is constructed, not
        // taken as a constructor parameter.
        this.policyAwaiter = serviceProvider.GetRequiredService<IEventAwaiter>();
        this.dfuOptions = dfuOptions.Value;
        // Replaces the default-constructed ConstantsOptions that the field initializer created.
        this.constantsOptions = constantsOptions.Value;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        // Of the nine registrations, only the available-update check is registered as
        // non-blocking. Every other handler is registered as blocking.
        subscription
            .RegisterBlocking<SoftwareUpdateExecutionRequested>(HandleSoftwareUpdateExecutionAsync)
            .RegisterNonBlocking<AvailableSoftwareUpdateCheckRequested>(HandleGetAvailableSoftwareUpdateRequestAsync)
            .RegisterBlocking<PostponeSoftwareUpdateRequested>(HandlePostponeSoftwareUpdateRequested)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationDeviceRegistered)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChanged)
            .RegisterBlocking<SilentUpdateModeChangeRequested>(HandleSilentUpdateModeChangeRequested)
            .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged);

        postponeSoftwareUpdateInHours = this.dfuOptions.PostponeSoftwareUpdateInHours;
        lensControlServicePid = clientContextProvider.Pid;
        isRoom = clientContextProvider.IsRoom;

        // The maximum wait and the retry interval both come from DfuOptions, in seconds.
        awaitForEventData = new AwaitForEventData(
            eventWaitHandle: policyReceived,
            eventName: PolicyReceivedEventName,
            maxAwaitInSeconds: dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds,
            sleepRetryTimeInSeconds: dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);

        // If nothing has been stored under the postpone key yet, the service starts with an empty
        // dictionary.
        ComponentIdPostponeDataPairs =
            objectDatabase.Read<ConcurrentDictionary<string, PostponeUpdateData>>(postponeSoftwareUpdateKeyName, databaseKeyDirectory) ??
            new ConcurrentDictionary<string, PostponeUpdateData>();
            
        // Load silent update settings if they exist
        var silentUpdateSettings = objectDatabase.Read<SilentUpdateSettings>(silentUpdateSettingsKeyName, databaseKeyDirectory);
        // Only the app override is copied into globalSilentUpdateOverride; the devices override is
        // only logged here. When no settings are stored, the override stays false and nothing is
        // published.
        if (silentUpdateSettings != null)
        {
            globalSilentUpdateOverride = silentUpdateSettings.GlobalSilentAppUpdateOverride;
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Loaded silent update settings: DevicesOverride={DevicesOverride}, AppOverride={AppOverride}",
                    silentUpdateSettings.GlobalSilentDevicesUpdateOverride, 
                    silentUpdateSettings.GlobalSilentAppUpdateOverride);
            }
            
            // Publish the event to notify other components about the loaded setting
            var loadedSettingEvent = new SilentLensDesktopUpdateChanged
            {
                SilentLensDesktopSoftwareUpdate = globalSilentUpdateOverride
            };
            // Announces the loaded app override at construction, so other listeners start with the
            // persisted silent mode.
            subscription.Publish(loadedSettingEvent);
        }
    }

    /// <summary>
    /// isDisposed makes the owned resources release at most once. The base Dispose is still called
    /// on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                subscription?.Dispose();
                policyReceived?.Dispose();
                softwareVersionCheckAlreadyRunning?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Ready, Running, Downloading, or a file download in progress set the flag. ExecutionFinished,
    /// ExecutionFailed and Canceled clear it. Any other status leaves it as it was. For example, a
    /// Downloading status sets the flag, and a later ExecutionFinished clears it and may start a
    /// silent check.
    /// </summary>
    private void HandleDfuStatusChanged(DfuStatusChanged status)
    {
        var wasDfuInProgress = dfuInProgress;
        
        // Check if this is a DFU operation that's in progress
        if (status.ScheduleStatus == DfuStatus.Ready || 
            status.ScheduleStatus == DfuStatus.Running ||
            status.ScheduleStatus == DfuStatus.Downloading ||
            status.DfuFileDownloadStatus == DownloadStatus.DownloadInProgress)
        {
            dfuInProgress = true;
        }
        // Check if this is a completed state
        else if (status.ScheduleStatus == DfuStatus.ExecutionFinished ||
                 status.ScheduleStatus == DfuStatus.ExecutionFailed ||
                 status.ScheduleStatus == DfuStatus.Canceled)
        {
            dfuInProgress = false;
        }
        
        // Only transitions are acted on, so a repeated status neither logs again nor starts
        // another silent check.
        if (dfuInProgress != wasDfuInProgress)
        {
            if (dfuInProgress)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Device DFU started for device {DeviceId}. Software updates will be postponed until completion", 
                        status.DeviceId);
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Device DFU completed for device {DeviceId} with status {Status}. Software updates can now proceed", 
                        status.DeviceId, 
                        status.ScheduleStatus);
                }
                
                // Check if there are any pending silent updates that should be executed now that DFU is no longer in progress
                var hasZeroPostponCount = ComponentIdPostponeDataPairs.Any(p => p.Value.AllowedNumberOfPostpones == 0);
                // A check starts only when silent installs could apply, either through the global
                // override or through a record with 0 allowed postpones, and no call is running.
                if ((globalSilentUpdateOverride || hasZeroPostponCount) && !callInProgress)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("DFU completed and no call is in progress - checking for pending silent updates");
                    }
                    
                    // Use Task.Run to avoid blocking the event handler
                    Task.Run(() => CheckAndExecuteSilentUpdates());
                }
            }
        }
    }

    /// <summary>
    /// Works like HandleDfuStatusChanged but for calls. The flag takes the incoming value directly,
    /// and only a change from in-call to not-in-call can start a silent check.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated inCallUpdate)
    {
        var wasCallInProgress = callInProgress;
        callInProgress = inCallUpdate.IsInCall;
        
        if (callInProgress != wasCallInProgress)
        {
            if (callInProgress)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Call started - software updates will be postponed until call ends");
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Call ended - software updates can now proceed");
                }
                
                // Check if there are any pending silent updates that should be executed now that the call has ended
                var hasZeroPostponCount = ComponentIdPostponeDataPairs.Any(p => p.Value.AllowedNumberOfPostpones == 0);
                // A check starts only with the global override or a record allowing 0 postpones,
                // and only when no device DFU is running.
                if ((globalSilentUpdateOverride || hasZeroPostponCount) && !dfuInProgress)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Call ended - checking for pending silent updates");
                    }
                    
                    // Use Task.Run to avoid blocking the event handler
                    Task.Run(() => CheckAndExecuteSilentUpdates());
                }
            }
        }
    }

    /// <summary>
    /// When the desktop UI registers, looks at the first record the dictionary enumerates. If that
    /// record's postpones are used up and its postpone period has ended, an install of its stored
    /// Version is forced, the counter is reset, and the finish date is set to now.
    /// </summary>
    private void HandleClientRegistered(ClientRegistered clientRegistered)
    {
        if (ShouldIgnoreClientRegistered(clientRegistered))
        {
            return;
        }

        // ShouldIgnoreClientRegistered has already returned for an empty dictionary, so this pair
        // always holds a real entry.
        var postponeUpdateDataPair = ComponentIdPostponeDataPairs.FirstOrDefault();

        if (ShouldNotExecuteUpdateRequest(postponeUpdateDataPair.Value))
        {
            return;
        }

        // HandleSoftwareUpdateExecutionAsync is async void, so the counter reset and save below
        // run without waiting for the install to finish.
        HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested
        {
            Component = postponeUpdateDataPair.Key,
            TargetVersion = postponeUpdateDataPair.Value.Version
        });
        // A finish date of now counts as not postponed, because IsPostponed needs a date at or
        // after the current time at check time.
        ComponentIdPostponeDataPairs[postponeUpdateDataPair.Key].NumberOfPostpones = 0;
        ComponentIdPostponeDataPairs[postponeUpdateDataPair.Key].DateWhenPostponeFinishes = DateTime.UtcNow;
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Handles the event only in the LensDesktop configuration, only for a client whose name is
    /// exactly "Lens Desktop UI" (ordinal, case-sensitive), and only when at least one record
    /// exists.
    /// </summary>
    private bool ShouldIgnoreClientRegistered(ClientRegistered clientRegistered)
    {
        return serviceOptions.Value.ConfigurationFlavor != ConfigurationFlavor.LensDesktop ||
               clientRegistered.Name != "Lens Desktop UI" || !ComponentIdPostponeDataPairs.Any();
    }

    /// <summary>
    /// Returns false, which allows the update, only when the record exists, its limit is not -1
    /// (unlimited), its count has reached the limit, and its finish date is not in the future. A
    /// null date compares as not later. Example: with 3 allowed, 3 used and the date an hour ago,
    /// it returns false and the update runs. With 2 used, it returns true and the update is
    /// skipped. A null record short-circuits to true.
    /// </summary>
    private static bool ShouldNotExecuteUpdateRequest(PostponeUpdateData? postponeUpdateData)
    {
        return !(postponeUpdateData != null && postponeUpdateData.AllowedNumberOfPostpones != -1 &&
                 postponeUpdateData.NumberOfPostpones >=
                 postponeUpdateData.AllowedNumberOfPostpones) ||
               postponeUpdateData.DateWhenPostponeFinishes > DateTime.UtcNow;
    }

    /// <summary>
    /// Only the first registration of each application id is recorded and announced; later
    /// duplicates do nothing.
    /// </summary>
    private void HandleApplicationDeviceRegistered(ApplicationDeviceRegistered registered)
    {
        if (!ApplicationRegisteredLensCloudIds.ContainsKey(registered.ApplicationId))
        {
            // The ContainsKey check and TryAdd are separate calls; TryAdd does not overwrite an
            // existing key.
            ApplicationRegisteredLensCloudIds.TryAdd(registered.ApplicationId, registered.Component);

            if (!isRoom)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Sending Default Values For Postpone Times for Application");
                }

                // Outside room setups, the application gets the default postpone times as soon as
                // it registers.
                subscription.Publish(new ApplicationSettingsUpdated
                {
                    PostponeUpdateTimes = PostponeDefaults.AllowPostponeTimesForApplication
                });
            }
        }
    }

    /// <summary>
    /// Applies a postpone policy to a registered component. The record is updated or created and
    /// saved, and waiting checks are released. The handler then either installs silently or asks
    /// for a check. It publishes settings for this service's own pid, and for silent policies it
    /// also schedules a DFU.
    /// </summary>
    private void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged changed)
    {
        if (!ApplicationRegisteredLensCloudIds.TryGetValue(changed.LensDeviceId, out var identifier))
        {
            // Ids that were never registered through ApplicationDeviceRegistered are ignored.
            return; //if it's not ld
        }

        // Example: with the override on and a policy allowing 3, the effective limit is 0 and the
        // install is silent. With the override off and a policy allowing 0, the limit is 0 and the
        // install is also silent.
        var allowUpdatePostponeTimes = globalSilentUpdateOverride ? 0 : changed.AllowUpdatePostponeTimes;
        var shouldUpdateSilently = globalSilentUpdateOverride || changed.AllowUpdatePostponeTimes == 0;
        
        if (ComponentIdPostponeDataPairs.ContainsKey(identifier))
        {
            UpdatePostponeData(identifier, changed, allowUpdatePostponeTimes);
            // Set only after the record has been updated and saved, so a check released by this
            // signal reads the new policy values.
            policyReceived.Set();
            
            if (shouldUpdateSilently)
            {
                InitiateSilentUpdate(identifier, changed.Version);
            }
            else
            {
                // The returned task is not awaited, so this handler goes on once the check reaches
                // its first await.
                HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
                {
                    Component = identifier
                });
            }
        }
        else
        {
            // A new record starts with no postpones used, no finish date, and
            // SilentUpdateProcessed false, so the periodic loop can pick it up when its limit is
            // 0.
            ComponentIdPostponeDataPairs.TryAdd(identifier, new PostponeUpdateData
            {
                NumberOfPostpones = 0,
                DateWhenPostponeFinishes = null,
                AllowedNumberOfPostpones = allowUpdatePostponeTimes,
                UseLatest = changed.UseLatest,
                Version = changed.Version,
                ArchiveUrl = changed.ArchiveUrl,
                SilentUpdateProcessed = false,
                ReleaseNotesUrl = changed.ReleaseNotesUrl
            });
            TrySavePostponeDFUData();
            policyReceived.Set();
            
            if (shouldUpdateSilently)
            {
                InitiateSilentUpdate(identifier, changed.Version);
            }
            else
            {
                HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
                {
                    Component = identifier
                });
            }
        }

        // Postpone times are published only when the policy is for this service's own pid.
        if (identifier == lensControlServicePid)
        {
            subscription.Publish(new ApplicationSettingsUpdated
            {
                PostponeUpdateTimes = allowUpdatePostponeTimes
            });
        }

        // A silent policy also schedules a DFU for the component, in addition to the
        // InitiateSilentUpdate call above.
        if (shouldUpdateSilently)
        {
            TryExecuteSilentUpdate(changed, identifier);
        }
        else
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Not scheduling immediate LD update for device " + identifier + 
                                " - policy allows postponing");
            }
        }
    }

    /// <summary>
    /// Publishes a ScheduleDfuRequested marked as silent and policy-driven. UseLatest true asks for
    /// the latest firmware with a daily recheck. False or null asks for the policy's specific
    /// Version and ArchiveUrl.
    /// </summary>
    private void TryExecuteSilentUpdate(PoliciesUpdatePostponeChanged changed, string componentId)
    {
        if (changed.UseLatest is true)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Scheduling silent LD update to newest available firmware for device " + componentId);
            }

            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.LatestFirmware,
                DeviceId = componentId,
                PolicyRequested = true,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            });
        }
        else
        {
            var targetVersion = changed.Version;
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Scheduling silent LD update to firmware " + targetVersion + " for device " +
                                componentId);
            }

            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.SpecificFirmware,
                DeviceId = componentId,
                FirmwareVersion = targetVersion,
                FirmwareUrl = changed.ArchiveUrl,
                PolicyRequested = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            });
        }
    }

    /// <summary>
    /// Saves both silent flags and publishes application postpone times, 0 when app updates are
    /// silent. It then reapplies every record with an allowed count of 0 when either flag is on, or
    /// the default otherwise. Records with the app flag on start a silent install; all others get a
    /// fresh check.
    /// </summary>
    private void HandleSilentUpdateModeChangeRequested(SilentUpdateModeChangeRequested silentUpdateModeChangeRequested)
    {
        // Store the silent update settings
        var silentUpdateSettings = objectDatabase.Read<SilentUpdateSettings>(silentUpdateSettingsKeyName, databaseKeyDirectory) 
                                  ?? new SilentUpdateSettings();
        
        // This must be assigned before the loop, because UpdatePostponeData forces the limit to 0
        // whenever this override is set.
        globalSilentUpdateOverride = silentUpdateModeChangeRequested.SilentAppUpdate;
        silentUpdateSettings.GlobalSilentAppUpdateOverride = silentUpdateModeChangeRequested.SilentAppUpdate;
        silentUpdateSettings.GlobalSilentDevicesUpdateOverride = silentUpdateModeChangeRequested.SilentDevicesUpdate;
        
        // Save the settings to the database
        objectDatabase.Save(silentUpdateSettings, silentUpdateSettingsKeyName, databaseKeyDirectory);
        
        // Publish the event to notify other components about the changed setting
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Sending Values For Postpone Times for Application requested for silent update: {@isSilentAppUpdate}", silentUpdateModeChangeRequested.SilentAppUpdate);
        }

        subscription.Publish(new ApplicationSettingsUpdated
        {
            PostponeUpdateTimes = silentUpdateModeChangeRequested.SilentAppUpdate ? 0 : PostponeDefaults.AllowPostponeTimesForApplication
        });

        foreach (var kvp in ComponentIdPostponeDataPairs)
        {
            // Example: with the app flag off and the devices flag on, the limit becomes 0. Records
            // therefore become eligible for the periodic silent loop even though only a check is
            // started here.
            var postponeTimes = silentUpdateModeChangeRequested.SilentAppUpdate ? 0 :
                silentUpdateModeChangeRequested.SilentDevicesUpdate ? 0 : PostponeDefaults.AllowUpdatePostponeTimes;
            
            var changed = new PoliciesUpdatePostponeChanged
            {
                LensDeviceId = kvp.Key,
                AllowUpdatePostponeTimes = postponeTimes,
                UseLatest = kvp.Value.UseLatest,
                Version = kvp.Value.Version,
                ArchiveUrl = kvp.Value.ArchiveUrl
            };
            
            // Releases policy waits before the check started in this loop iteration begins to
            // wait.
            policyReceived.Set();
            UpdatePostponeData(kvp.Key, changed, postponeTimes);
            
            if (silentUpdateModeChangeRequested.SilentAppUpdate)
            {
                InitiateSilentUpdate(kvp.Key, kvp.Value.Version);
            }
            else
            {
                HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
                {
                    Component = kvp.Key
                });
            }
        }
        
        // UpdatePostponeData already saved each record; this saves once more after the whole loop.
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Copies the incoming policy onto an existing record; the identifier must already be a key. A
    /// change of limit, UseLatest or Version clears SilentUpdateProcessed so that a silent install
    /// can run again. A change of ArchiveUrl alone does not. Example: a stored Version of 1.2 and
    /// an incoming Version of 1.3 clear the flag.
    /// </summary>
    private void UpdatePostponeData(string identifier, PoliciesUpdatePostponeChanged incoming,
        int? overrideAllowUpdatePostponeTimes = null)
    {
        // The override wins over the explicit override argument, and the explicit argument wins
        // over the incoming policy count.
        var allowedPostpones = globalSilentUpdateOverride ? 0 :
            overrideAllowUpdatePostponeTimes ?? incoming.AllowUpdatePostponeTimes;

        var updateNeedsProcessing = ComponentIdPostponeDataPairs[identifier].AllowedNumberOfPostpones !=
                                  allowedPostpones ||
                                  ComponentIdPostponeDataPairs[identifier].UseLatest !=
                                  incoming.UseLatest ||
                                  ComponentIdPostponeDataPairs[identifier].Version !=
                                  incoming.Version;

        ComponentIdPostponeDataPairs[identifier].AllowedNumberOfPostpones = allowedPostpones;
        ComponentIdPostponeDataPairs[identifier].UseLatest = incoming.UseLatest;
        ComponentIdPostponeDataPairs[identifier].Version = incoming.Version;
        ComponentIdPostponeDataPairs[identifier].ArchiveUrl = incoming.ArchiveUrl;
        
        if (updateNeedsProcessing)
        {
            ComponentIdPostponeDataPairs[identifier].SilentUpdateProcessed = false;
        }

        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Async void entry for a silent install. While a call or device DFU is running it returns
    /// without publishing anything. A later call end, DFU end, or periodic pass is then what
    /// retries. Otherwise it publishes an in-progress status and resolves an empty target version
    /// from the record. It runs ExecuteUpdateIfNewer, and on success marks the record as processed.
    /// </summary>
    internal async void InitiateSilentUpdate(string componentId, string targetVersion)
    {
        // Check if a call is in progress - delay silent updates during calls
        if (callInProgress)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System is in an active call. Postponing silent update for component {ComponentId} to version {TargetVersion}",
                    componentId, targetVersion);
            }
            return;
        }
        
        // Check if a device DFU is in progress - never install LD software update during a device DFU
        if (dfuInProgress)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System has a device DFU in progress. Postponing silent update for component {ComponentId} to version {TargetVersion}",
                    componentId, targetVersion);
            }
            return;
        }

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Initiating silent update for component {ComponentId} to version {TargetVersion}",
                componentId, targetVersion);
        }

        // Publish event to indicate update is starting
        subscription.Publish(new LensDesktopUpdateStatusEvent
        {
            UpdateInProgress = true,
            Version = targetVersion,
            Success = false
        });
        
        try
        {
            // If targetVersion is empty and we have postpone data, fetch the version
            if (string.IsNullOrEmpty(targetVersion) && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeUpdateData))
            {
                // When UseLatest is false and the target is empty, it stays empty and
                // ExecuteUpdateIfNewer returns false after its delay.
                if (postponeUpdateData.UseLatest is null or true)
                {
                    try
                    {
                        // The record's stored Version is used as the base for the stepped lookup,
                        // not the installed product version.
                        var newestSoftwareVersion =
                            await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                                componentId, postponeUpdateData.Version);

                        if (newestSoftwareVersion?.Version == null)
                        {
                            throw new Exception("Newest version data is null");
                        }

                        targetVersion = newestSoftwareVersion.Version;
                    }
                    catch (Exception e)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(e, "Error fetching newest version for silent update");
                        }

                        // A lookup failure ends the attempt with a failed status; the record is
                        // left unchanged.
                        subscription.Publish(new LensDesktopUpdateStatusEvent
                        {
                            UpdateInProgress = false,
                            Version = targetVersion,
                            Success = false
                        });
                        return;
                    }
                }
            }

            // For silent updates, pass publishStatusEvents=false: the in-progress status is
            // published above, and the final one below, whichever way the update ends
            var updateResult = await ExecuteUpdateIfNewer(componentId, targetVersion, isSilentUpdate: true, publishStatusEvents: false);
            
            // True also covers a target version that is not newer than the installed one, so the
            // counter and date are reset in that case too.
            if (updateResult)
            {
                // Mark this silent update as processed to prevent future postpone period expirations from triggering it again
                if (ComponentIdPostponeDataPairs.ContainsKey(componentId))
                {
                    ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                    
                    // Reset the postpone counter and date since we've performed the silent update
                    // This prevents any expired postpone date from triggering another update later
                    ComponentIdPostponeDataPairs[componentId].NumberOfPostpones = 0;
                    ComponentIdPostponeDataPairs[componentId].DateWhenPostponeFinishes = null;
                    
                    TrySavePostponeDFUData();
                }
            }

            // This final status is published whether the install returned true or false; the
            // in-progress status above is its pair.
            subscription.Publish(new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = targetVersion,
                Success = updateResult
            });
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "Error during silent update execution");
            }

            subscription.Publish(new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = targetVersion,
                Success = false
            });
        }
    }

    /// <summary>
    /// Writes the whole dictionary under one key each time. Any exception from Save reaches the
    /// caller.
    /// </summary>
    private void TrySavePostponeDFUData()
    {
        objectDatabase.Save(ComponentIdPostponeDataPairs, postponeSoftwareUpdateKeyName,
            databaseKeyDirectory);
    }

    /// <summary>
    /// Counts user postpones per component. When the limit is reached (-1 means no limit), it
    /// resolves a version in the background and forces the install. Otherwise it bumps the counter,
    /// pushes the finish date forward, saves, and starts a check. Example: with 2 allowed and 1
    /// used, the count becomes 2 and the date moves to now plus the configured hours. The next
    /// request then forces the update.
    /// </summary>
    private void HandlePostponeSoftwareUpdateRequested(PostponeSoftwareUpdateRequested requested)
    {
        if (ComponentIdPostponeDataPairs.TryGetValue(requested.Component, out var postponeUpdateDataValue))
        {
            if (postponeUpdateDataValue.AllowedNumberOfPostpones != -1 &&
                postponeUpdateDataValue.NumberOfPostpones >= postponeUpdateDataValue.AllowedNumberOfPostpones)
            {
                // The forced path returns right after starting this task, so the outer save and
                // check are skipped; the task does its own save, or its own check on failure.
                Task.Run(async () =>
                {
                    var useLatest = postponeUpdateDataValue.UseLatest;
                    var targetVersion = string.Empty;
                    if (useLatest == null || useLatest == true)
                    {
                        try
                        {
                            var newestSoftwareVersion =
                                await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                                    requested.Component,
                                    postponeUpdateDataValue.Version);

                            // Only a null result is rejected here. A result with an empty Version
                            // is caught by the empty-target check below.
                            if (newestSoftwareVersion == null)
                            {
                                throw new Exception("Newest version data is null");
                            }

                            targetVersion = newestSoftwareVersion.Version;
                        }
                        catch (Exception e)
                        {
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError(e, "Error fetching newest version for LD");
                            }
                        }
                    }
                    else
                    {
                        targetVersion = postponeUpdateDataValue.Version;
                    }

                    try
                    {
                        // An empty target, from a failed lookup or a missing Version, drops to the
                        // catch, which starts a check instead of an install.
                        if(string.IsNullOrWhiteSpace(targetVersion))
                        {
                            throw new Exception("Target version for updating LD is empty");
                        }

                        HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested
                        {
                            Component = requested.Component,
                            TargetVersion = targetVersion
                        });
                        // The async void install is not awaited, so the counter is reset and the
                        // date is set to now before the install finishes.
                        ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones = 0;
                        ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes =
                            DateTime.UtcNow;
                        TrySavePostponeDFUData();
                    }
                    catch (Exception e)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(e, "Error updating LD, no version available");
                        }

                        HandleGetAvailableSoftwareUpdateRequestAsync(
                            new AvailableSoftwareUpdateCheckRequested { Component = requested.Component });
                    }
                });
                return;
            }
            else
            {
                ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones++;
                ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes =
                    DateTime.UtcNow.AddHours(postponeSoftwareUpdateInHours);
            }
        }
        else
        {
            // An unknown component starts at one postpone, with UseLatest null, so later checks
            // look up the newest version.
            ComponentIdPostponeDataPairs.TryAdd(requested.Component, new PostponeUpdateData
            {
                NumberOfPostpones = 1,
                DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(postponeSoftwareUpdateInHours),
                UseLatest = null,
                SilentUpdateProcessed = false
            });
        }

        TrySavePostponeDFUData();
        HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
        {
            Component = requested.Component
        });
    }

    /// <summary>
    /// Answers one availability check at a time. It waits for policies, builds warning flags from
    /// the component's record, and publishes the result through TryGetFirmwareVersion. The early
    /// return on a running check sits outside the try, so it does not reset the running check's
    /// flag.
    /// </summary>
    private async Task HandleGetAvailableSoftwareUpdateRequestAsync(AvailableSoftwareUpdateCheckRequested request)
    {
        if (IsSoftwareCheckCurrentlyRunning())
        {
            return;
        }

        try
        {
            try
            {
                // A false result ends the check without publishing anything; the finally block
                // still clears the running flag.
                var success = await policyAwaiter.AwaitForEventAsync(awaitForEventData,
                    gracefulShutdownToken);

                if (!success)
                {
                    return;
                }
            }
            catch (TimeoutException)
            {
                // Setting the handle after a timeout means later checks stop waiting for policies
                // that have not arrived.
                policyReceived.Set();

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Waiting for LD policies timeouted, will continue, policies received: {PolicyReceived}", 
                        policyReceived.IsSet);
                }
            }
            catch (TaskCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Waiting for policies canceled, exiting");
                }

                return;
            }

            // Only the primary product version is read here, without the combined-version fallback
            // that ExecuteUpdateIfNewer uses.
            var currentVersion = systemDatabase.GetLensDesktopProductVersion();
            var statuses = new List<DFUWarning>();

            if (ComponentIdPostponeDataPairs.TryGetValue(request.Component, out var postponeUpdateDataValue))
            {
                // Postponed takes precedence over can-be-postponed. Example: with 3 allowed, 1
                // used and a future finish date, only Postponed is added. With neither condition
                // true, no postpone flag is added.
                if (IsPostponed(postponeUpdateDataValue))
                {
                    statuses.Add(DFUWarning.DFUWarningPostponed);
                }
                else if (CanBePostponed(postponeUpdateDataValue))
                {
                    statuses.Add(DFUWarning.DFUWarningCanBePostponed);
                }

                await TryGetFirmwareVersion(request, currentVersion, statuses, postponeUpdateDataValue);
                return;
            }

            // A component without a record is reported as postponable and looked up as if
            // UseLatest were null.
            statuses.Add(DFUWarning.DFUWarningCanBePostponed);
            await TryGetFirmwareVersion(request, currentVersion, statuses);
        }
        finally
        {
            softwareVersionCheckAlreadyRunning.Reset();
        }
    }

    /// <summary>
    /// Gets the last time a software update was performed
    /// </summary>
    /// <returns>The last update time or null if not available</returns>
    private DateTime? GetLastUpdateTime()
    {
        try
        {
            // Any read failure is treated as no previous update, which lets ExecuteUpdateIfNewer
            // skip its cooldown.
            var lastUpdateData = objectDatabase.Read<LastLensDesktopUpdateTimeData>(lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
            return lastUpdateData?.UpdateDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the current time as the last update time
    /// </summary>
    private void StoreLastUpdateTime(DateTime time)
    {
        try
        {
            var updateData = new LastLensDesktopUpdateTimeData { UpdateDateTime = time };
            // A failed save is only logged; the install that called this still proceeds.
            objectDatabase.Save(updateData, lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed to store last update time");
            }
        }
    }

    /// <summary>
    /// Check-then-set. A false result means the caller now owns the flag and must reset it, as
    /// HandleGetAvailableSoftwareUpdateRequestAsync does in its finally block.
    /// </summary>
    private bool IsSoftwareCheckCurrentlyRunning()
    {
        if (softwareVersionCheckAlreadyRunning.IsSet)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Software check currently running, ignoring another one");
            }
            return true;
        }

        softwareVersionCheckAlreadyRunning.Set();
        return false;
    }

    private static bool CanBePostponed(PostponeUpdateData value)
        => value.AllowedNumberOfPostpones == -1 || value.NumberOfPostpones < value.AllowedNumberOfPostpones;

    private static bool IsPostponed(PostponeUpdateData value)
        => value.DateWhenPostponeFinishes != null &&
           value.DateWhenPostponeFinishes >= DateTime.UtcNow;

    /// <summary>
    /// With no record or a null UseLatest, this looks up the newest version without the Policy
    /// flag. Otherwise the Policy flag is added, and UseLatest true looks up the newest version.
    /// UseLatest false reports the record's fixed Version instead.
    /// </summary>
    private async Task TryGetFirmwareVersion(AvailableSoftwareUpdateCheckRequested request, string currentVersion,
        List<DFUWarning> statuses, PostponeUpdateData? postponeUpdateDataValue = null)
    {
        if (postponeUpdateDataValue == null || postponeUpdateDataValue.UseLatest == null)
        {
            await TryGetNewestFirmwareVersion(request, currentVersion, statuses);
        }
        else
        {
            statuses.Add(DFUWarning.DFUWarningPolicy);

            if (postponeUpdateDataValue.UseLatest == true)
            {
                await TryGetNewestFirmwareVersion(request, currentVersion, statuses);
            }
            else
            {
                try
                {
                    TrySendNotificationForVersion(postponeUpdateDataValue.Version, currentVersion, request.Component,
                        statuses);
                }
                catch
                {
                    // If the fixed-version report throws, the result is still published without an
                    // AvailableVersion, so listeners get an answer.
                    subscription.Publish(new NewestSoftwareVersionRetrieved
                    {
                        CurrentVersion = currentVersion,
                        Component = request.Component,
                        Statuses = statuses.ToImmutableList()
                    });
                }
            }
        }
    }

    /// <summary>
    /// Asks for the next stepped version above the installed one. Any failure, including a null
    /// result, publishes the flags without an AvailableVersion.
    /// </summary>
    private async Task TryGetNewestFirmwareVersion(AvailableSoftwareUpdateCheckRequested request, string currentVersion,
        List<DFUWarning> statuses)
    {
        try
        {
            var data = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(request.Component, currentVersion);

            TrySendNotificationForVersion(data.Version, currentVersion, request.Component, statuses);
        }
        catch
        {
            subscription.Publish(new NewestSoftwareVersionRetrieved
            {
                CurrentVersion = currentVersion,
                Component = request.Component,
                Statuses = statuses.ToImmutableList()
            });
        }
    }

    private void TrySendNotificationForVersion(string? availableVersion, string currentVersion, string component,
        List<DFUWarning> statuses)
    {
        // The Available flag is added only when VersionsHelper.Compare returns exactly 1. The
        // available version is published even when it is not newer.
        if (VersionsHelper.Compare(availableVersion, currentVersion) == 1)
        {
            statuses.Add(DFUWarning.DFUWarningAvailable); // new DFU too
        }

        subscription.Publish(new NewestSoftwareVersionRetrieved
        {
            AvailableVersion = availableVersion,
            CurrentVersion = currentVersion,
            Component = component,
            Statuses = statuses.ToImmutableList()
        });
    }

    /// <summary>
    /// This is async void because the event bus registration takes it as a handler, so callers go
    /// on without waiting. Its status event carries what ExecuteUpdateIfNewer returned: false when
    /// nothing was installed.
    /// </summary>
    private async void HandleSoftwareUpdateExecutionAsync(SoftwareUpdateExecutionRequested request)
    {
        // A user-requested install: isSilentUpdate is false, so the call and DFU gates are
        // skipped, but the delay, the empty-version check, the cooldown and the version comparison
        // still apply.
        try
        {
            var success = await ExecuteUpdateIfNewer(request.Component, request.TargetVersion, isSilentUpdate: false, publishStatusEvents: false);
            
            var updateStatusEvent = new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = request.TargetVersion,
                Success = success
            };

            // A false Success here can also mean the install was skipped for an empty target or
            // the cooldown. True can mean the installed version already matched.
            subscription.Publish(updateStatusEvent);
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "Error during software update execution for component {Component}", request.Component);
            }

            var updateStatusEvent = new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = request.TargetVersion,
                Success = false
            };

            subscription.Publish(updateStatusEvent);
        }
    }

    /// <summary>
    /// Reports a component failure on a separate event type. Only ExecuteUpdateIfNewer's catch
    /// calls it, whatever its publishStatusEvents value.
    /// </summary>
    private void PublishErrorStatus(string component)
    {
        subscription.Publish(new SoftwareUpdateExecutionStatusChanged
        {
            Component = component,
            Status = SoftwareUpdateStatus.Failure
        });
    }

    #endregion

    /// <summary>
    /// Starts the periodic silent loop as a task that is not awaited, then continues with the base
    /// implementation. The loop waits the configured initial delay, then runs
    /// CheckAndExecuteSilentUpdates once per interval. After an error it waits a third of the
    /// interval instead, so a 30-minute interval retries after 10 minutes.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Start a separate background task to periodically check for silent updates
        Task.Run(async () =>
        {
            // Wait a bit after service startup before starting checks
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), stoppingToken);
            
            // Each Task.Delay also observes stoppingToken, so cancellation ends the waits as well
            // as this condition.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Perform periodic check for expired postpone periods
                    CheckAndExecuteSilentUpdates();
                    
                    // Wait for the configured check interval before the next check
                    await Task.Delay(TimeSpan.FromMinutes(dfuOptions.SilentUpdateCheckIntervalInMinutes), stoppingToken);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Error in silent update check background task");
                    }
                    
                    await Task.Delay(TimeSpan.FromMinutes(dfuOptions.SilentUpdateCheckIntervalInMinutes/3.0), stoppingToken); // In shorter delay in case of an error
                }
            }
        }, stoppingToken);
        
        await base.ExecuteAsync(stoppingToken);
    }
    
    /// <summary>
    /// Synchronous pass over all records, used by the periodic loop and by call or DFU end. It does
    /// nothing during a call or device DFU. It clears SilentUpdateProcessed on records whose
    /// postpone period has ended, then starts a silent install for each record with 0 allowed
    /// postpones that is not yet processed.
    /// </summary>
    internal void CheckAndExecuteSilentUpdates()
    {
        // If a call is in progress, don't perform silent updates
        if (callInProgress)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System is in an active call. Postponing all silent software updates");
            }
            return;
        }
        
        // If a device DFU is in progress, don't perform silent updates
        if (dfuInProgress)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System has a device DFU in progress. Postponing all silent software updates");
            }
            return;
        }
        
        // Check every component for pending silent updates (postpone count of 0)
        foreach (var kvp in ComponentIdPostponeDataPairs)
        {
            var componentId = kvp.Key;
            var updateData = kvp.Value;

            // First reset SilentUpdateProcessed if the postpone time has expired
            if (updateData.DateWhenPostponeFinishes.HasValue && 
                updateData.DateWhenPostponeFinishes.Value <= DateTime.UtcNow)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Resetting SilentUpdateProcessed flag for {ComponentId} because postpone period expired", componentId);
                }
                // This changes the stored record object in memory only. The change is persisted on
                // the next TrySavePostponeDFUData call.
                updateData.SilentUpdateProcessed = false;
            }
            
            // Only records with a limit of 0 are installed here. A record with expired postpones
            // but a nonzero limit only has its flag cleared.
            if (updateData.AllowedNumberOfPostpones == 0)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Silent update check found component {ComponentId} with postpone count set to 0",
                        componentId);
                }
                
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Silent update processed flag: {SilentUpdateProcessed}",
                        updateData.SilentUpdateProcessed);
                }
                
                // Execute the update if it hasn't been processed yet
                if (updateData.SilentUpdateProcessed == false)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Initiating silent update for {ComponentId} as SilentUpdateProcessed is false", componentId);
                    }
                    // Use a non-blocking approach for the LD update
                    InitiateSilentUpdateWithoutWaiting(componentId, updateData.Version);
                }
                else if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Skipping silent update for {ComponentId} as SilentUpdateProcessed is {SilentUpdateProcessed}",
                        componentId, updateData.SilentUpdateProcessed);
                }
            }
        }
    }

    /// <summary>
    /// Initiates a silent software update for the specified component to a target version.
    /// This method checks if a call is in progress and postpones the update if necessary.
    /// It does not wait for policies to be received and performs the update immediately.
    /// </summary>
    /// <param name="componentId">The identifier of the component to update</param>
    /// <param name="targetVersion">The target version to update to</param>
    /// <remarks>
    /// This is meant to be used only for LD updates when there are 0 postpones allowed,
    /// as we don't wait for policies to be received in that case.
    /// </remarks>
    internal void InitiateSilentUpdateWithoutWaiting(string componentId, string targetVersion)
    {
        // Publish event to indicate update is starting
        subscription.Publish(new LensDesktopUpdateStatusEvent
        {
            UpdateInProgress = true,
            Version = targetVersion,
            Success = false
        });
        
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Initiating non-blocking silent update for component {ComponentId} to version {TargetVersion}",
                componentId, targetVersion);
        }
        
        // Use a local copy of the target version for fire-and-forget task
        var targetVersionCopy = targetVersion;
        
        // Execute the update without waiting for policies or call end state
        Task.Run(async () =>
        {
            // There is no call or DFU check here. CheckAndExecuteSilentUpdates gates before
            // calling this, and ExecuteUpdateIfNewer checks again after its delay because
            // isSilentUpdate is true.
            try
            {
                // If targetVersion is empty and we have postpone data, fetch the version
                if (string.IsNullOrEmpty(targetVersionCopy) && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeUpdateData))
                {
                    // Resolves an empty target from the record's stored Version in the same way as
                    // InitiateSilentUpdate.
                    if (postponeUpdateData.UseLatest is null or true)
                    {
                        try
                        {
                            var newestSoftwareVersion =
                                await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                                    componentId, postponeUpdateData.Version);

                            if (newestSoftwareVersion?.Version == null)
                            {
                                throw new Exception("Newest version data is null");
                            }

                            targetVersionCopy = newestSoftwareVersion.Version;
                        }
                        catch (Exception e)
                        {
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError(e, "Error fetching newest version for silent update for component {ComponentId}", componentId);
                            }

                            // The failure status carries the original target version, which may be
                            // empty, not the copy.
                            subscription.Publish(new LensDesktopUpdateStatusEvent
                            {
                                UpdateInProgress = false,
                                Version = targetVersion,
                                Success = false
                            });
                            return;
                        }
                    }
                }

                // For silent updates, pass publishStatusEvents=false
                var updateResult = await ExecuteUpdateIfNewer(componentId, targetVersionCopy, isSilentUpdate: true, publishStatusEvents: false);
                
                // Mark this silent update as processed to avoid repeated processing of the same update
                if (updateResult && ComponentIdPostponeDataPairs.ContainsKey(componentId))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Silent update of {ComponentId} to version {TargetVersion} completed successfully - marking as processed", 
                            componentId, targetVersionCopy);
                    }
                    
                    // True also covers an already-installed or newer version, so the record is
                    // reset even when nothing was installed.
                    ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                    
                    // Reset the postpone counter and date since we've performed the update
                    // This prevents future postpone period expirations from triggering another update
                    ComponentIdPostponeDataPairs[componentId].NumberOfPostpones = 0;
                    ComponentIdPostponeDataPairs[componentId].DateWhenPostponeFinishes = null;
                    
                    TrySavePostponeDFUData();
                }
                
                // The final status carries the resolved copy of the version, whether the install
                // returned true or false.
                subscription.Publish(new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = false,
                    Version = targetVersionCopy,
                    Success = updateResult
                });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error during non-blocking silent update execution for component {ComponentId}", componentId);
                }

                subscription.Publish(new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = false,
                    Version = targetVersion,
                    Success = false
                });
            }
        });
    }

    /// <summary>
    /// Executes a software update only if the target version is newer than the current version.
    /// Implements rate limiting to avoid repeated update operations too quickly.
    /// </summary>
    private async Task<bool> ExecuteUpdateIfNewer(string componentId, string targetVersion, bool isSilentUpdate = false, bool publishStatusEvents = true)
    {
        // Order of steps: a delay that gives a call or DFU time to start, a rejected empty target,
        // a cooldown, the installed-version lookup with fallback, the version comparison, the
        // silent gate, the last-update timestamp, pre-marking, and then the install. Cancellation
        // of the delay lands in the catch and returns false with an error status.
        try
        {
            // Add delay to allow potential call to start or a DFU update to begin
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), gracefulShutdownToken);
            
            // Skip if target version is empty
            if (string.IsNullOrWhiteSpace(targetVersion))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Cannot update {ComponentId} - target version is empty", componentId);
                }
                return false;
            }
            
            // Check if we've recently updated within the silent update check interval
            var lastUpdateTime = GetLastUpdateTime();
            // The cooldown equals the periodic check interval. Example: with a 60-minute interval
            // and a last update 20 minutes ago, 40 minutes remain and the call returns false.
            var updateCooldownPeriod = TimeSpan.FromMinutes(dfuOptions.SilentUpdateCheckIntervalInMinutes);
            
            if (lastUpdateTime.HasValue)
            {
                var timeSinceLastUpdate = DateTime.UtcNow - lastUpdateTime.Value;
                if (timeSinceLastUpdate < updateCooldownPeriod)
                {
                    var timeRemaining = updateCooldownPeriod - timeSinceLastUpdate;
                    
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Update skipped for {ComponentId} - previous update was {ElapsedTime:mm\\:ss} minutes:seconds ago. Will allow updates after {TimeRemaining:mm\\:ss} more minutes:seconds",
                            componentId, timeSinceLastUpdate, timeRemaining);
                    }
                    
                    return false;
                }
            }
            
            // Get current version
            string currentVersion = systemDatabase.GetLensDesktopProductVersion();
            bool primaryVersionIsEmpty = string.IsNullOrEmpty(currentVersion);
            
            // If primary version is empty, use combined product version
            if (primaryVersionIsEmpty)
            {
                // The combined product version is used only when the primary product version is
                // empty.
                currentVersion = systemDatabase.GetLDCombinedProductVersion();
                
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Using combined product version: {CombinedVersion}", currentVersion);
                }
            }
            
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Checking if update is needed for {ComponentId}: current={CurrentVersion}, target={TargetVersion}",
                    componentId, currentVersion, targetVersion);
            }
            
            // Check if the current version is already the same or newer than target
            if (!string.IsNullOrEmpty(currentVersion))
            {
                // When both versions are empty, the comparison is skipped and the install goes
                // ahead.
                int comparison = VersionsHelper.Compare(targetVersion, currentVersion);
                
                // If target version is the same as or older than current version, skip update
                if (comparison <= 0)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Update for {ComponentId} skipped - current version {CurrentVersion} is already same or newer than target {TargetVersion}",
                            componentId, currentVersion, targetVersion);
                    }
                    
                    // Mark as processed so we don't retry this update
                    if (isSilentUpdate && ComponentIdPostponeDataPairs.ContainsKey(componentId))
                    {
                        // Only silent updates are marked here; a user-requested call returns true
                        // without touching the record.
                        ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                        TrySavePostponeDFUData();
                        
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Marked silent update as processed for {ComponentId} - version {CurrentVersion} is already installed",
                                componentId, currentVersion);
                        }
                    }
                    
                    // Callers treat true as success: InitiateSilentUpdate and
                    // InitiateSilentUpdateWithoutWaiting then reset NumberOfPostpones to 0 and
                    // clear DateWhenPostponeFinishes, even when nothing was installed.
                    return true; // Return true to indicate the update was handled (even though it was skipped)
                }
            }
            
            // Check if a call or device DFU is in progress - only applies to silent updates
            if (isSilentUpdate && (callInProgress || dfuInProgress))
            {
                // The reason names the call first when both a call and a device DFU are running.
                string reason = callInProgress ? "an active call" : "a device DFU in progress";
                
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("System has {Reason}. Postponing silent update for component {ComponentId}",
                        reason, componentId);
                }
                return false;
            }
            
            // Update time of last update regardless of update method
            StoreLastUpdateTime(DateTime.UtcNow);
            
            // Publish event to indicate update is starting
            if (publishStatusEvents)
            {
                var updateStatusEvent = new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = true,
                    Version = targetVersion,
                    Success = false
                };
                
                subscription.Publish(updateStatusEvent);
            }
            
            // For silent updates, mark as processed BEFORE starting the update to prevent repeated updates
            if (isSilentUpdate && ComponentIdPostponeDataPairs.ContainsKey(componentId))
            {
                // Pre-mark as processed to prevent further updates while this one is running
                ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                // The processed flag is saved before the install, so a concurrent periodic pass
                // skips this record. If the install returns false, the flag stays true until a
                // postpone expiry or a policy change clears it.
                TrySavePostponeDFUData();
                
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Pre-marked silent update as processed for {ComponentId} before starting update",
                        componentId);
                }
            }
            
            // Execute the update
            var installed = await softwareUpdateHandler.ExecuteSoftwareUpdateAsync(
                componentId, 
                targetVersion, 
                TimeoutInMinutesForDownload, 
                gracefulShutdownToken);
                
            // Publish the result event if requested
            if (publishStatusEvents)
            {
                var updateStatusEvent = new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = false,
                    Version = targetVersion,
                    Success = installed
                };
                
                subscription.Publish(updateStatusEvent);
            }
                
            // This is the handler's own result; status events were sent above only when
            // publishStatusEvents is true.
            return installed; // Return whether the update was installed
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Error executing update for component {ComponentId} to version {TargetVersion}",
                    componentId, targetVersion);
            }
            
            // This failure event is published for every exception, independent of
            // publishStatusEvents.
            PublishErrorStatus(componentId);
            
            // Publish failure event if requested
            if (publishStatusEvents)
            {
                var updateStatusEvent = new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = false,
                    Version = targetVersion,
                    Success = false
                };
                
                subscription.Publish(updateStatusEvent);
            }

            return false; // Return false to indicate the update failed
        }
    }
}
