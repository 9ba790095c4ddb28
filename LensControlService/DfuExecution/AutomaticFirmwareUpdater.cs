/*
 * Runs a background loop that, while inside a daily time window and not blocked, tries a service
 * self-update, then software component updates, then device firmware updates, and raises
 * ExecuteDfuRequestedNow for each device that should be flashed. Callers feed it device firmware
 * versions and DFU schedules. Schedules land in one of two maps: a recurring one that is compared
 * against the newest stepped firmware on every pass, and a one-shot one whose entries are fired
 * once and then removed. When the system is not onboarded, both maps are ignored and each reported
 * device that passes basic checks is compared with its newest stepped version instead. The first
 * pass runs as soon as Start is called and later passes wait CheckInterval; TryFirmwareUpdateNow
 * cuts a wait short, and the token given to Start ends the loop, which Stop waits for.
 */
using System.Collections.Concurrent;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution;

/// <summary>
/// Public methods are called from other threads while the loop runs, so the shared maps are
/// concurrent dictionaries and the plain version dictionary is guarded by a lock on itself.
/// </summary>
public class AutomaticFirmwareUpdater : IDisposable
{
    private readonly ILogger<AutomaticFirmwareUpdater> logger;
    private readonly ISubscription subscription;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ISoftwareComponentUpdater softwareComponentUpdater;
    private readonly ILensControlServiceUpdater lensControlServiceUpdater;
    private readonly IKeyValueDatabase database;
    private readonly IObjectDatabase objectDatabase;
    private readonly string databaseKeyDirectory;
    /// <summary>
    /// Only Dispose reads this flag, so repeated Dispose calls are harmless, but other members do
    /// not refuse to run after disposal.
    /// </summary>
    private bool disposed;
    
    /// <summary>
    /// Read only at the start of each pass, so setting it while a pass is running does not stop
    /// updates that are already in progress.
    /// </summary>
    public bool BlockUpdates { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool WindowEnabled { get; set; }
    /// <summary>
    /// Skips only the service self-update step; software components and firmware are still
    /// processed in the window.
    /// </summary>
    public bool DisableUpdate { get; set; }
    public bool IsMtrOnboarded { get; set; }
    
    /// <summary>
    /// Raised synchronously on the loop's thread, so handlers run inside the pass, and an exception
    /// from a handler is caught by the loop and ends the rest of that pass.
    /// </summary>
    public event EventHandler<ScheduleDfuEventArgs>? ExecuteDfuRequestedNow;
    
    /// <summary>
    /// Mapping of scheduled DFU to respective lens productIds (Only for delayed DFU)
    /// </summary>
    public ConcurrentDictionary<ScheduleDfuRequested, string> DfuRequestToLensProductIdMapping { get; private set; } = new();

    /// <summary>
    /// Mapping of firmware specific scheduled DFU(upgrade/downgrade) to respective lens productIds 
    /// </summary>
    public ConcurrentDictionary<ScheduleDfuRequested, string> FirmwareSpecificDfuToLensProductIdMapping { get; private set; } = new();

    /// <summary>
    /// Mapping for deviceId to device data map
    /// </summary>
    public ConcurrentDictionary<string, DeviceData> UntenantedDevicesDfuMap { get; private set; } = new();

    /// <summary>
    /// Mapping of deviceId to Dfu disabled status
    /// </summary>
    public ConcurrentDictionary<string, bool> DeviceDfuEnabledOrDisabledUpdateMap { get; private set; } = new();

    /// <summary>
    /// Device id to last reported firmware text; scheduling refuses devices that have no entry
    /// here, and the recurring check reads it with the indexer.
    /// </summary>
    private readonly Dictionary<string, string> deviceFirmwareVersions = new();
    /// <summary>
    /// Linked to the token given to Start, so either that token or TryFirmwareUpdateNow ends a
    /// pending wait; once cancelled it is replaced, because a cancelled source cannot be reused.
    /// </summary>
    private CancellationTokenSource breakWaitingForNextTry = new();
    
    /// <summary>
    /// Used as the delay between passes, so with the 60 minute default the recurring map is
    /// rechecked about hourly while the window is open.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Starts as a completed task so Stop returns at once if Start never launched the loop.
    /// </summary>
    private Task periodicCheckTask = Task.CompletedTask;

    public AutomaticFirmwareUpdater(
        ILogger<AutomaticFirmwareUpdater> logger,
        ISubscription subscription,
        IFirmwareVersionGetter newestFirmwareVersionGetter,
        ISoftwareComponentUpdater softwareComponentUpdater,
        ILensControlServiceUpdater lensControlServiceUpdater,
        IKeyValueDatabase database,
        IObjectDatabase objectDatabase,
        IConfiguration configuration,
        ConstantsOptions constantsOptions)
    {
        this.subscription = subscription;
        this.firmwareVersionGetter = newestFirmwareVersionGetter;
        this.logger = logger;
        this.softwareComponentUpdater = softwareComponentUpdater;
        this.lensControlServiceUpdater = lensControlServiceUpdater;
        this.database = database;
        this.objectDatabase = objectDatabase;
        this.databaseKeyDirectory = constantsOptions.ServiceProgramDataPath;

        try
        {
            // A missing or malformed value throws and the remaining settings keep their defaults.
            StartTime = TimeSpan.Parse(configuration["AutomaticUpdateWindow:StartTime"]);
            EndTime = TimeSpan.Parse(configuration["AutomaticUpdateWindow:EndTime"]);
            CheckInterval = TimeSpan.Parse(configuration["AutomaticUpdateWindow:CheckInterval"]);
            // Read after the three TimeSpan values, so if any of those fails, WindowEnabled keeps
            // its property default of false and Start will not launch the loop.
            WindowEnabled = configuration.GetValue("AutomaticUpdateWindow:Enabled", true);
            DisableUpdate = configuration.GetValue("AutomaticUpdateWindow:DisableUpdate", false);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            if(logger.IsEnabled(LogLevel.Error))
                logger.LogError(ex, "Invalid format for AutomaticFirmwareUpdater time window defaults. Window will not work unless those settings are properly overwritten from database.");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (disposed)
            return;

        if (disposing)
        {
            // Only finished tasks are disposed, because Task.Dispose throws on a task that has not
            // reached a final state.
            if (periodicCheckTask != null)
            {
                if(periodicCheckTask.IsCompleted || periodicCheckTask.IsCanceled || periodicCheckTask.IsFaulted)
                    periodicCheckTask.Dispose();
            }

            // Cancelling ends a pending delay, but the loop condition checks only the token passed
            // to Start.
            breakWaitingForNextTry?.Cancel();
            breakWaitingForNextTry?.Dispose();
            subscription?.Dispose();
        }

        disposed = true;
    }
    
    public void Start(CancellationToken cancellationToken)
    {
        // Replaces the field-initialized source, so a TryFirmwareUpdateNow call made before Start
        // has no effect on the loop.
        breakWaitingForNextTry = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (!WindowEnabled)
        {
            if(logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Window for automatic updates disabled.");
            return;
        }
        
        // Runs on the thread pool so Start returns at once; the first pass runs without waiting.
        periodicCheckTask = Task.Run(async () =>
        {
            if(logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Starting periodic DFU check");
            await HandleAutomaticFirmwareUpdateAsync(cancellationToken);
            if(logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Stopping periodic DFU check");
        });
    }
    
    public void Stop()
    {
        // Blocks the caller until the loop ends, which happens only after the token given to Start
        // is cancelled, because the loop catches every exception and keeps going.
        periodicCheckTask.Wait();
        periodicCheckTask = Task.CompletedTask;
        if(logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Stopped periodic DFU check");
    }

    public void TryFirmwareUpdateNow()
    {
        // If the loop is not waiting at this moment, the source stays cancelled, so the next
        // Task.Delay fails at once and the following pass runs without any wait.
        breakWaitingForNextTry.Cancel();
    }

    public void TryScheduleDeviceForFirmwareUpdate(ScheduleDfuRequested scheduleDfuRequested, DeviceData deviceData)
    {
        bool hasFirmwareVersion;
        string? storedFirmwareVersion;
        // The plain dictionary is also written by AddOrUpdateDeviceFirmwareVersion and read by the
        // loop, so every access takes this lock.
        lock (deviceFirmwareVersions)
            hasFirmwareVersion = deviceFirmwareVersions.TryGetValue(scheduleDfuRequested.DeviceId, out storedFirmwareVersion);
        // An empty requested version is rejected here, but a null one passes this test because the
        // null-conditional length is null rather than zero.
        if (!hasFirmwareVersion || scheduleDfuRequested.FirmwareVersion?.Length == 0)
        {
            if(logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("TryScheduleDeviceForFirmwareUpdate: Firmware version is not available for device " +
                                       $"{scheduleDfuRequested.DeviceId}. Skipping scheduling DFU.");
            return;
        }
        
        // Old schedules for this device are cleared before the comparison, so a request that
        // matches the current firmware still cancels any earlier schedule.
        RemovePreviousPolicyForDevice(deviceData);
        string currentFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(storedFirmwareVersion);
        string requestedVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(scheduleDfuRequested.FirmwareVersion);
        // Any difference, higher or lower, is scheduled, so a request for an older version is
        // queued as a downgrade.
        if (VersionsHelper.Compare(requestedVersion, currentFirmwareVersion) != 0)
        {
            // A recurring policy request goes to the map checked against the newest firmware on
            // every pass; anything else goes to the one-shot map. TryAdd ignores a key that is
            // already present.
            if(scheduleDfuRequested.RecheckEveryDay && scheduleDfuRequested.PolicyRequested)
                DfuRequestToLensProductIdMapping.TryAdd(scheduleDfuRequested, deviceData.LensProductId);
            else
                FirmwareSpecificDfuToLensProductIdMapping.TryAdd(scheduleDfuRequested, deviceData.LensProductId);
        }
        else
        {
            if(logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug($"Requested DFU version is {requestedVersion} for device {scheduleDfuRequested.DeviceId}, " +
                                $"which matches current firmware version {currentFirmwareVersion}. DFU will not be scheduled.");
        }
        // False marks the device as not disabled, reenabling it for the recurring check; the early
        // return above leaves the flag unchanged.
        DeviceDfuEnabledOrDisabledUpdateMap[scheduleDfuRequested.DeviceId] = false;
    }

    public void AddOrUpdateDeviceFirmwareVersion(string deviceId, DeviceData deviceData)
    {
        lock (deviceFirmwareVersions)
        {
            // Both branches store the same value, so the net effect is an overwrite of the
            // device's version.
            if (deviceFirmwareVersions.ContainsKey(deviceId))
            {
                deviceFirmwareVersions[deviceId] = deviceData.FirmwareVersion;
            }
            else
            {
                deviceFirmwareVersions.TryAdd(deviceId, deviceData.FirmwareVersion);
            }
        }

        // This class never removes entries from this map, so every device ever reported is
        // revisited while not onboarded.
        UntenantedDevicesDfuMap[deviceId] = deviceData;
    }

    private bool IsInTimeWindow()
    {
        // Uses local time of day with inclusive bounds: with 01:00 to 04:00, both 04:00 and 03:30
        // count. If StartTime is later than EndTime, for example 22:00 to 02:00, no time satisfies
        // both tests and updates never run.
        TimeSpan now = DateTime.Now.TimeOfDay;
        return now >= StartTime && now <= EndTime;
    }

    private async Task HandleAutomaticFirmwareUpdateAsync(CancellationToken cancellationToken)
    {
        bool firstLoop = true;
        // Only the token given to Start ends this loop; TryFirmwareUpdateNow merely shortens a
        // wait.
        while(!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (firstLoop)
                    firstLoop = false;
                else
                    await WaitUntilNextTryAsync(cancellationToken);

                // A wait ended by the Start token returns normally, so this check is what stops a
                // last pass from running after shutdown.
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (IsInTimeWindow() && !BlockUpdates)
                {
                    // A successful service update skips the rest of this pass and goes straight to
                    // the next wait.
                    if (!DisableUpdate && await lensControlServiceUpdater.TryUpdateServiceAsync(cancellationToken))
                        continue;

                    await softwareComponentUpdater.TryUpdateAllSoftwareComponentsAsync(cancellationToken);

                    // Onboarding status is read again from the database on every pass, so a change
                    // takes effect at the next pass without restarting.
                    if (IsMtrSystemOnboarded())
                    {
                        // Recurring schedules are evaluated before the one-shot schedules within
                        // the same pass.
                        await TryUpdateFirmwareForScheduledDevicesAsync();
                        await TryUpdateScheduledFirmwareForPolicyRequestedDevicesAsync();
                    }
                    else
                    {
                        await TryDeviceFirmwareUpdateWhenNotOnboardedAsync();
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        string message = $"Checking again in {CheckInterval} minutes.";

                        if (!IsInTimeWindow())
                            logger.LogDebug("Updater is outside of the scheduled time window. " + message);
                        else if (BlockUpdates)
                            logger.LogDebug("There is an active call. Postponing updates. " + message);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure is logged and the loop goes on to the next wait, so one bad device
                // or service call does not stop later passes.
                if(logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"Automatic DFU loop exited unexpectedly: {exception}");
            }
        }
    }

    private async Task TryDeviceFirmwareUpdateWhenNotOnboardedAsync()
    {
        if(logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("MTR system is not onboarded. Checking if DFU is necessary for attached devices.");
        
        // Nothing records that an event was raised, so a device is raised again on every pass
        // until a new version is reported through AddOrUpdateDeviceFirmwareVersion.
        foreach (var device in UntenantedDevicesDfuMap.Values)
        {
            // A product id of "0" is treated like a missing one, since no firmware lookup is
            // possible for it.
            if (String.IsNullOrWhiteSpace(device.LensProductId) || device.LensProductId == "0")
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Invalid LensProductId for " + device.DeviceId + ", skipping");
                continue;
            }

            if (device.State == DeviceState.Invalid || device.IsThirdPartyDevice)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug(device.DeviceId + " is in invalid state or doesn't support DFU, skipping");
                continue;
            }

            string currentFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(device.FirmwareVersion);
            string newestFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(
                (await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(device.LensProductId, currentFirmwareVersion))?.Version
            );

            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug($"Newest firmware for device {device.DeviceId} is {newestFirmwareVersion} " +
                                $"and current device firmware is {currentFirmwareVersion} ");

            if (string.IsNullOrWhiteSpace(device.FirmwareVersion))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug($"Current firmware version is not available for " + device.DeviceId + ", skipping");
                continue;
            }
            
            // Triggers on any difference from the stepped version returned by the getter, not only
            // when it is newer.
            if (VersionsHelper.Compare(newestFirmwareVersion, currentFirmwareVersion) != 0)
            {
                if(logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("DFU is necessary for " + device.DeviceId + ". Preparing DFU execution now");

                // A new request is built each time with a fresh Id and no target version, marked
                // to run at once.
                var request = new ScheduleDfuRequested()
                {
                    Id = Guid.NewGuid(),
                    DfuType = DfuExecutionType.Standard,
                    DeviceId = device.DeviceId,
                    PolicyRequested = false,
                    RecheckEveryDay = false,
                    IsTimeToExecuteDfu = true
                };

                ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(request));
            }
            else
            {
                if(logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("DFU to newest is not necessary for " + device.DeviceId + ". Skipping");
            }
        }
    }

    private async Task WaitUntilNextTryAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Throws TaskCanceledException when either the Start token or TryFirmwareUpdateNow
            // cancels the linked source.
            await Task.Delay(CheckInterval, breakWaitingForNextTry.Token);
        }
        catch (TaskCanceledException)
        {
            // A shutdown returns without creating a new source, letting the loop's own
            // cancellation check end it.
            if (cancellationToken.IsCancellationRequested)
                return;
            // Only an early wakeup gets here; the fresh linked source makes the next wait run for
            // the full interval again.
            breakWaitingForNextTry = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }
    }

    private async Task TryUpdateFirmwareForScheduledDevicesAsync()
    {
        if(logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Checking if Automatic firmware upgrade to newest is necessary for connected devices.");

        foreach (var (scheduleDfuRequested, lensProductId) in DfuRequestToLensProductIdMapping)
        {
            // A device with no entry reads as false and is checked; only an explicit true, set by
            // AddOrUpdateDfuDisabledStatusForDevice, skips it.
            DeviceDfuEnabledOrDisabledUpdateMap.TryGetValue(scheduleDfuRequested.DeviceId, out bool dfuDisabled);
            if (dfuDisabled)
            {
                if(logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Software/Firmware update is disabled for device " + 
                                          scheduleDfuRequested.DeviceId + ". Skipping dfu check.");
                continue;
            }
            string storedFirmwareVersion;
            lock (deviceFirmwareVersions)
                storedFirmwareVersion = deviceFirmwareVersions[scheduleDfuRequested.DeviceId];
            string currentFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(storedFirmwareVersion);
            // The device's current version is passed in, so the getter can return the next stepped
            // version rather than the latest release.
            var steppedFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(lensProductId, currentFirmwareVersion);
            string newestFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(steppedFirmwareInfo?.Version);

            if(logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug($"Newest firmware for device {scheduleDfuRequested.DeviceId} is {steppedFirmwareInfo?.Version} " +
                                $"and current device firmware is {storedFirmwareVersion} ");
            
            if (VersionsHelper.Compare(newestFirmwareVersion, currentFirmwareVersion) != 0 )
            {
                if(logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("DFU is necessary for " + scheduleDfuRequested.DeviceId);
                
                // A copy is sent with the execute flag set and PolicyRequested cleared; the stored
                // key is left unchanged so the device stays scheduled for the next pass.
                ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(scheduleDfuRequested with { IsTimeToExecuteDfu = true,
                    PolicyRequested = false
                }));
            }
            else
            {
                if(logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("DFU to newest is not necessary for " + scheduleDfuRequested.DeviceId + ". Skipping");
            }
        }
    }
    
    private async Task TryUpdateScheduledFirmwareForPolicyRequestedDevicesAsync()
    {
        if(logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Checking for version specific firmware upgrade or downgrade scheduled for connected devices now");

        // Unlike the recurring map, there is no version comparison or disabled-flag check here;
        // disabling a device removes its entries from this map beforehand.
        foreach (var (scheduleDfuRequested, lensProductId) in FirmwareSpecificDfuToLensProductIdMapping)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation($"Scheduled DFU request for device {scheduleDfuRequested.DeviceId} and LensProductId {lensProductId} is found. Starting dfu execution now.");
                    
            ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(scheduleDfuRequested with
            {
                       
                IsTimeToExecuteDfu = true, 
                PolicyRequested = false
            }));
                    
            // Removing right after raising makes each entry fire once; ConcurrentDictionary allows
            // removal while it is being enumerated.
            FirmwareSpecificDfuToLensProductIdMapping.TryRemove(scheduleDfuRequested, out _);
        }
    }

    private bool IsMtrSystemOnboarded()
    {
        // Any stored status other than Completed, including a missing one, counts as not
        // onboarded.
        var status = database.Read<MtrOnboarding>("OnboardingStatus");
        if (status == MtrOnboarding.Completed)
            return true;
        return false;
    }

    public void AddOrUpdateDfuDisabledStatusForDevice(RemoveAllDfuScheduleRequested removeDfuSchedule, DeviceData deviceData)
    {
        // True here means DFU is disabled, which is the value the recurring check reads as its
        // skip flag.
        DeviceDfuEnabledOrDisabledUpdateMap[removeDfuSchedule.DeviceId] = removeDfuSchedule.DfuDisabledForDevice;

        if (removeDfuSchedule.DfuDisabledForDevice)
        {
            // Like RemovePreviousPolicyForDevice, this matches on product id and device id, so only
            // this device's schedules are removed.
            RemoveDfuSchedulesFromMappings(deviceData);
        }
    }

    private void RemoveDfuSchedulesFromMappings(DeviceData deviceData)
    {
        // A null device leaves every schedule in place.
        if (deviceData == null)
        {
            return;
        }
        
        // Removes only schedules whose product id and device id both match, so one stored under a
        // different product id for the same device survives.
        foreach (var (scheduledDfuRequested, lensProductIdFromDfuMap) in DfuRequestToLensProductIdMapping)
        {
            // Device same as before
            if (lensProductIdFromDfuMap == deviceData.LensProductId && scheduledDfuRequested.DeviceId == deviceData.DeviceId)
            {
                DfuRequestToLensProductIdMapping.TryRemove(scheduledDfuRequested, out _);
            }
        }

        // The one-shot map is cleared with the same two-key match, so a pending upgrade or
        // downgrade for the device is dropped.
        foreach (var (specificFirmwareDfu, lensProductIdInFirmwareMap) in FirmwareSpecificDfuToLensProductIdMapping)
        {
            // Device same as before
            if (lensProductIdInFirmwareMap == deviceData.LensProductId && specificFirmwareDfu.DeviceId == deviceData.DeviceId)
            {
                FirmwareSpecificDfuToLensProductIdMapping.TryRemove(specificFirmwareDfu, out _);
            }
        }
    }
    
    /// <summary>
    /// Performs the same two-map removal as RemoveDfuSchedulesFromMappings and is called before
    /// each new schedule is stored.
    /// </summary>
    private void RemovePreviousPolicyForDevice(DeviceData deviceData)
    {
        if (deviceData == null)
        {
            return;
        }
        
        // Matching needs both the product id and the device id, so a device reported with a new
        // product id keeps its old schedules.
        foreach (var (scheduledDfuRequested, lensProductIdFromDfuMap) in DfuRequestToLensProductIdMapping)
        {
            // Device same as before

            if (lensProductIdFromDfuMap == deviceData.LensProductId && scheduledDfuRequested.DeviceId == deviceData.DeviceId)
            {
                DfuRequestToLensProductIdMapping.TryRemove(scheduledDfuRequested, out _);
            }
        }

        foreach (var (specificFirmwareDfu, lensProductIdInFirmwareMap) in FirmwareSpecificDfuToLensProductIdMapping)
        {
            // Device same as before
            if (lensProductIdInFirmwareMap == deviceData.LensProductId && specificFirmwareDfu.DeviceId == deviceData.DeviceId)
            {
                FirmwareSpecificDfuToLensProductIdMapping.TryRemove(specificFirmwareDfu, out _);
            }
        }
    }
}
