/*
 * Collects DFU warnings for a device by appending DFUWarning values to a list the caller supplies.
 * It also keeps a per-device cache that is used to spot several attached devices sharing the same
 * Vid and Pid. Attach and detach events go through AddDeviceToCache and RemoveDeviceFromCache.
 * CheckDfuRequirements then adds the direct-USB and duplicate-device warnings and flags cache
 * entries as multi-device. Ids that must be checked again after an event are held in one list for
 * attach and one for detach, and GetDevicesForForceCheckDfu hands these back. The other public
 * checks each test a single condition, such as call state, battery, executor support, postpone
 * data, device state, cloud setting or firmware comparison, and add at most one warning, usually
 * logging it first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LensControlService.DfuExecution.Executor;
using LensControlService.Utilities;

namespace LensControlService.DfuValidation;

public class AutomaticNewerDFUWarningsProcessor : IAutomaticNewerDFUWarningsProcessor
{
    private const string ServiceName = nameof(AutomaticNewerDFUWarningsProcessor);

    private readonly ILogger<AutomaticNewerDFUWarningsProcessor> logger;
    private readonly IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;
    /// <summary>
    /// Compared as a string against DeviceData.Pid; only devices with this Pid can get the
    /// direct-USB warning.
    /// </summary>
    private const string FocusUcHeadphonesPid = "127";
    /// <summary>
    /// Exposes the same dictionary instance read-only, so callers see entries and flags as they
    /// change.
    /// </summary>
    public IReadOnlyDictionary<string, DeviceCacheDfu> DeviceCache => deviceCache;

    /// <summary>
    /// Rebuilt on every RemoveDeviceFromCache call to hold the Ids that shared Vid and Pid with the
    /// device just removed.
    /// </summary>
    private readonly List<string> duplicateDevicesToCheckDfuAfterDetachEvent =
        new List<string>();

    /// <summary>
    /// Ids of cached peers queued for a forced recheck after an attach; an Id leaves this list when
    /// its own CheckDfuRequirements run finds it here.
    /// </summary>
    private readonly List<string> duplicateDevicesToCheckDfuAfterAttachEvent =
        new List<string>();

    /// <summary>
    /// Keyed by DeviceId; each entry keeps Vid, Pid and whether the device was last seen alongside
    /// another device with the same Vid and Pid.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceCacheDfu> deviceCache =
        new ConcurrentDictionary<string, DeviceCacheDfu>();

    public AutomaticNewerDFUWarningsProcessor(
        ILogger<AutomaticNewerDFUWarningsProcessor> logger,
        IDfuSupportedDevicesHelper dfuSupportedDevicesHelper
        )
    {
        this.logger = logger;
        this.dfuSupportedDevicesHelper = dfuSupportedDevicesHelper;
    }

    /// <summary>
    /// Runs the USB check before the duplicate check; any exception is logged and swallowed, so
    /// warnings added before the failure stay in statuses.
    /// </summary>
    public void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        try
        {
            AddWarningForDevicesThatShouldBeConnectedViaUSB(currentDeviceData, statuses);
            AddWarningsForMultipleDevices(currentDeviceData, statuses);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed to process of adding DFU warnings.");
            }
        }
    }

    public void AddDeviceToCache(DeviceData currentDeviceData)
    {
        // Unavailable, detached, mid-DFU and calibration-required devices are never cached, so
        // they never count as duplicates of another device.
        if (IsDeviceInInactiveState(currentDeviceData))
        {
            return;
        }

        // TryAdd leaves an existing entry untouched, so a repeated attach keeps the entry's
        // current IsMultiDevice flag.
        deviceCache.TryAdd(
            currentDeviceData.DeviceId,
            new DeviceCacheDfu
            {
                Vid = currentDeviceData.Vid, Pid = currentDeviceData.Pid, IsMultiDevice = false
            });
    }

    public void RemoveDeviceFromCache(DeviceData currentDeviceData)
    {
        // The query is lazy and only runs inside AddRange, after the removal; it already excludes
        // the removed Id, so the order does not change its result.
        var multipleDevicesIds = FindMultipleDevicesIds(currentDeviceData);
        deviceCache.TryRemove(currentDeviceData.DeviceId, out _);
        // Clear then AddRange replaces the list, so it reflects only the latest detach. Example:
        // with A and B cached under the same Vid and Pid, removing B leaves the list as [A].
        duplicateDevicesToCheckDfuAfterDetachEvent.Clear();
        duplicateDevicesToCheckDfuAfterDetachEvent.AddRange(multipleDevicesIds);
    }

    public IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName)
    {
        switch (eventName)
        {
            case DfuActionType.Detach:
                // The list itself is returned rather than a copy, so a caller still holding it
                // sees later changes made by this class.
                return duplicateDevicesToCheckDfuAfterDetachEvent.Any()
                    ? duplicateDevicesToCheckDfuAfterDetachEvent
                    : new List<string>();
            case DfuActionType.Attach:
                return duplicateDevicesToCheckDfuAfterAttachEvent.Any()
                    ? duplicateDevicesToCheckDfuAfterAttachEvent
                    : new List<string>();
            default:
                // Any DfuActionType other than Detach or Attach throws instead of yielding an
                // empty set.
                throw new ArgumentOutOfRangeException(nameof(eventName), eventName, "Invalid event type");
        }
    }

    private void AddWarningForDevicesThatShouldBeConnectedViaUSB(
        DeviceData currentDeviceData,
        List<DFUWarning> statuses)
    {
        if (currentDeviceData.Pid == FocusUcHeadphonesPid && !currentDeviceData.IsConnectedDirectlyViaUsb)
        {
            statuses.Add(DFUWarning.ConnectDeviceDirectlyViaUSB);
        }
    }

    /// <summary>
    /// Example: A and B cached with the same Vid and Pid, B checked first. B gets the warning, is
    /// flagged multi-device and A is queued. When A is checked later it is found in the queue,
    /// flagged and dequeued.
    /// </summary>
    private void AddWarningsForMultipleDevices(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        var multipleDevicesIds = FindMultipleDevicesIds(currentDeviceData);

        // A device queued by an earlier peer check is only re-flagged here and then dequeued; it
        // does not queue further Ids.
        if (duplicateDevicesToCheckDfuAfterAttachEvent.Contains(currentDeviceData.DeviceId))
        {
            if (multipleDevicesIds.Any())
            {
                statuses.Add(DFUWarning.UnableToDeterminePossibilityOfDevicesDfu);
                UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, isMultiDevice: true);
            }

            duplicateDevicesToCheckDfuAfterAttachEvent.Remove(currentDeviceData.DeviceId);
            return;
        }

        if (multipleDevicesIds.Any())
        {
            statuses.Add(DFUWarning.UnableToDeterminePossibilityOfDevicesDfu);
            UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, isMultiDevice: true);

            // Only peers not yet flagged multi-device are queued, and Except also drops Ids
            // already in the queue as well as repeats.
            var additionalDevicesIds = multipleDevicesIds.Where(deviceId => !IsMultiDevice(deviceId))
                .Except(duplicateDevicesToCheckDfuAfterAttachEvent);

            duplicateDevicesToCheckDfuAfterAttachEvent.AddRange(additionalDevicesIds);
        }
        else
        {
            // No peer with the same Vid and Pid remains, so a flag set by an earlier check is
            // cleared.
            UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, isMultiDevice: false);
        }
    }

    private bool IsMultiDevice(string deviceId)
    {
        // An Id missing from the cache counts as not multi-device.
        return deviceCache.TryGetValue(deviceId, out var cacheData) &&
               cacheData.IsMultiDevice;
    }

    private void UpdateDeviceCacheToMultiDevice(string deviceId, bool isMultiDevice)
    {
        // Ids not present in the cache are ignored.
        if (deviceCache.TryGetValue(deviceId, out var cacheData))
        {
            cacheData.IsMultiDevice = isMultiDevice;
        }
    }

    private IEnumerable<string> FindMultipleDevicesIds(DeviceData currentDeviceData)
    {
        // Returns a lazy query that is re-evaluated on each enumeration; a peer must match both
        // Vid and Pid, and the device's own Id is excluded.
        return deviceCache
            .Where(kvp =>
                kvp.Value.Vid == currentDeviceData.Vid &&
                kvp.Value.Pid == currentDeviceData.Pid &&
                kvp.Key != currentDeviceData.DeviceId)
            .Select(kvp => kvp.Key);
    }

    private bool IsDeviceInInactiveState(DeviceData currentDeviceData)
    {
        // Any one condition is enough, so a detached device counts as inactive whatever its State.
        return currentDeviceData.State == DeviceState.DeviceStateUnavailable ||
               !currentDeviceData.Attached ||
               currentDeviceData.State == DeviceState.DeviceStateDfuInProgress ||
               currentDeviceData.State == DeviceState.DeviceStateCalibrationRequired;
    }

    public void CheckDeviceInCall(
        DeviceData currentDeviceData,
        List<DFUWarning> statuses,
        ConcurrentDictionary<string, bool> deviceInCallStatus,
        bool currentlyInCall)
    {
        try
        {
            // Only a HeadsetE100 consults deviceInCallStatus; every other type is treated as not
            // in call and can never get UnknownCallStatus.
            var isDeviceInCall = DeviceType.HeadsetE100 != currentDeviceData.DeviceType
                ? false
                : IsDeviceInCall(currentDeviceData.DeviceId, deviceInCallStatus);

            // currentlyInCall forces IsInCall even when the lookup found no entry;
            // UnknownCallStatus is added only when that flag is false and the lookup found
            // nothing.
            if (isDeviceInCall == true ||
                currentlyInCall)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"[{currentDeviceData.DeviceId}] Device is in call currently");
                }

                statuses.Add(DFUWarning.IsInCall);
            }
            else if (isDeviceInCall == null)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"[{currentDeviceData.DeviceId}] Device call status is unknown");
                }

                statuses.Add(DFUWarning.UnknownCallStatus);
            }
        }
        catch (TaskCanceledException)
        {
            // Cancellation goes back to the caller, while every other exception turns into an
            // InternalError warning.
            throw;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, $"[{currentDeviceData.DeviceId}] Error checking if device is in call");
            }

            statuses.Add(DFUWarning.InternalError);
        }
    }

    private bool? IsDeviceInCall(
        string deviceId,
        ConcurrentDictionary<string, bool> deviceInCallStatus)
    {
        // null marks a missing entry, as distinct from an explicit false.
        if (!deviceInCallStatus.ContainsKey(deviceId))
        {
            return null;
        }

        return deviceInCallStatus[deviceId];
    }

    public void CheckBatteryForDevice(string deviceId, List<DFUWarning> statuses, BatteryLevelsData batteryLevels)
    {
        // BatteryIsLow is the only warning added here, and only when one of the three maps holds
        // false for this Id.
        if (!IsBatteryLevelAcceptable(deviceId, batteryLevels))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"[{deviceId}] Battery for device is lower than medium");
            }

            statuses.Add(DFUWarning.BatteryIsLow);
        }
    }

    private bool IsBatteryLevelAcceptable(string deviceId, BatteryLevelsData batteryLevels)
    {
        // A device fails once any of the three maps holds false for its Id; an Id absent from all
        // three passes. Example: S map has no entry, RE is true, LE is false, so the third check
        // returns false.
        if (batteryLevels.DeviceSBatteryLevelAcceptable.ContainsKey(deviceId) &&
            batteryLevels.DeviceSBatteryLevelAcceptable[deviceId] == false)
        {
            return false;
        }

        if (batteryLevels.DeviceREBatteryLevelAcceptable.ContainsKey(deviceId) &&
            batteryLevels.DeviceREBatteryLevelAcceptable[deviceId] == false)
        {
            return false;
        }

        if (batteryLevels.DeviceLEBatteryLevelAcceptable.ContainsKey(deviceId) &&
            batteryLevels.DeviceLEBatteryLevelAcceptable[deviceId] == false)
        {
            return false;
        }

        return true;
    }

    public bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses)
    {
        // The support result is returned so the caller can stop early; the warning is added only
        // when the device is unsupported.
        if (!dfuSupportedDevicesHelper.IsDeviceSupportedByExecutors(deviceData))
        {
            statuses.Add(DFUWarning.DeviceNotSupportedByAnyExecutor);
            return false;
        }

        return true;
    }

    public void ValidatePostponeStatus(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs)
    {
        if (deviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId, out var postponesData))
        {
            // A postpone period still running, compared against DateTime.UtcNow, takes precedence:
            // PostponePeriodActive is added and the postpone count is not examined.
            if (postponesData.DateWhenPostponeFinishes != null &&
                postponesData.DateWhenPostponeFinishes >= DateTime.UtcNow)
            {
                statuses.Add(DFUWarning.PostponePeriodActive);
                return;
            }

            // -1 allows unlimited postpones; otherwise postponing stays allowed while the count is
            // below the limit. Example: limit 3 with 2 used adds PostponeAllowed, while 3 used
            // adds nothing.
            if (postponesData.AllowedNumberOfPostpones == -1 ||
                postponesData.NumberOfPostpones < postponesData.AllowedNumberOfPostpones)
            {
                statuses.Add(DFUWarning.PostponeAllowed);
            }
        }
        else
        {
            // A device with no postpone record may always postpone.
            statuses.Add(DFUWarning.PostponeAllowed);
        }
    }

    public bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        // True is returned only for an unavailable device; the other branches may add a warning
        // but still return false.
        if (currentDeviceData.State == DeviceState.DeviceStateUnavailable)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{currentDeviceData.DeviceId}] Device is not attached anymore, ignoring");
            }

            statuses.Add(DFUWarning.DeviceNotAttached);
            return true;
        }

        // A TrueWireless device with component state is judged only by its two earbuds, so none of
        // the State checks below run for it.
        if (currentDeviceData.DeviceType == DeviceType.TrueWireless &&
            currentDeviceData.MultiComponentState != null)
        {
            if (currentDeviceData.MultiComponentState.LeftEarbud != DeviceState.DeviceStateOnline ||
                currentDeviceData.MultiComponentState.RightEarbud != DeviceState.DeviceStateOnline)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"[{currentDeviceData.DeviceId}] One of the earbuds is not " +
                                    $"online, left: {currentDeviceData.MultiComponentState.LeftEarbud}, " +
                                    $"right: {currentDeviceData.MultiComponentState.RightEarbud}, cannot perform DFU");
                }

                statuses.Add(DFUWarning.EarbudsNotOnline);
            }
        }
        else if (currentDeviceData.State == DeviceState.DeviceStateDfuInProgress ||
                 currentDeviceData.State == DeviceState.DeviceStateDfuPending)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{currentDeviceData.DeviceId}] Device is {currentDeviceData.State}, " +
                                $"DFU is in progress");
            }

            statuses.Add(DFUWarning.DfuInProgress);
        }
        else if (currentDeviceData.State != DeviceState.DeviceStateOnline)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{currentDeviceData.DeviceId}] Device is {currentDeviceData.State}, cannot perform DFU");
            }

            // Reached for any State other than Online, Unavailable, DfuInProgress or DfuPending.
            statuses.Add(DFUWarning.DeviceNotCompliantCanNotPerformDfu);
        }

        return false;
    }

    public void CheckCloudDisabled(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        bool cloudConnectivityDisabled)
    {
        // Only the warning depends on this flag; the device data is used just for the log line.
        if (cloudConnectivityDisabled)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("[{DeviceId}] Fetching data from local product catalog", deviceData.DeviceId);
            }

            statuses.Add(DFUWarning.CloudCommDisabled);
        }
    }

    /// <summary>
    /// No comparison is made here; targetVersion appears only in the log message before the warning
    /// is added.
    /// </summary>
    public void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, " +
                            $"it's equal to {targetVersion}");
        }

        statuses.Add(DFUWarning.DeviceAlreadyHasFirmwareVersionInstalled);
    }

    /// <summary>
    /// As with the equal case, nothing is compared here and the warning is added unconditionally.
    /// </summary>
    public void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, " +
                            $"is higher than {targetVersion}");
        }

        statuses.Add(DFUWarning.DeviceHasNewerOrEqualFirmwareVersionInstalled);
    }

    /// <summary>
    /// Logs and adds NewFirmwareUnavailable unconditionally.
    /// </summary>
    public void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"[{deviceId}] Firmware not available");
        }

        statuses.Add(DFUWarning.NewFirmwareUnavailable);
    }
}
