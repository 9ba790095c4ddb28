/*
 * Collects DFU warnings by appending DFUWarning values to a list the caller supplies, judging each
 * DeviceData alone or against dictionaries and flags the caller passes in. It also keeps a cache
 * of active devices keyed by device id, holding vid, pid and a multi-device flag. AddDeviceToCache
 * fills the cache and RemoveDeviceFromCache empties it, and the duplicate-device warning is only
 * correct while the cache matches the devices present. Two id lists remember devices that share a
 * vid and pid, and callers fetch them through GetDevicesForForceCheckDfu to check those devices
 * again after attach and detach events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.DfuExecution.Executor;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities;

namespace LensControlService.DfuValidation
{
    public class DfuAvailabilityWarningsProcessor : IDfuAvailabilityWarningsProcessor
    {
        private const string ServiceName = "DfuAvailabilityWarningsProcessor";
        private readonly ILogger<DfuAvailabilityWarningsProcessor> logger;
        private readonly IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;
        /// <summary>
        /// Matched against DeviceData.Pid with ordinal string equality, so only the exact text
        /// "127" triggers the USB-only warning.
        /// </summary>
        private const string FocusUcHeadphonesPid = "127";
        
        /// <summary>
        /// This is a read-only view of the same dictionary the cache methods change, so callers see
        /// live contents rather than a snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, DeviceCacheDfu> DeviceCache => deviceCache;
        /// <summary>
        /// Replaced on every RemoveDeviceFromCache with the ids that shared the removed device's
        /// vid and pid, so it only reflects the latest detach.
        /// </summary>
        private readonly List<string> duplicateDevicesToCheckDfuAfterDetachEvent = new List<string>();
        /// <summary>
        /// Ids of cached devices that share vid and pid with a checked device but are not yet
        /// flagged multi-device; an id leaves the list once that device is itself checked.
        /// </summary>
        private readonly List<string> duplicateDevicesToCheckDfuAfterAttachEvent = new List<string>();
        /// <summary>
        /// Only active devices get entries, and their IsMultiDevice flag is changed later by the
        /// duplicate check.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceCacheDfu> deviceCache = new ();

        public DfuAvailabilityWarningsProcessor(ILogger<DfuAvailabilityWarningsProcessor> logger, IDfuSupportedDevicesHelper dfuSupportedDevicesHelper)
        {
            this.logger = logger;
            this.dfuSupportedDevicesHelper = dfuSupportedDevicesHelper;
        }
        
        /// <summary>
        /// Runs the USB-only check before the duplicate check; an exception from either is logged
        /// and swallowed, so warnings added before the failure stay in statuses.
        /// </summary>
        public void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            try
            {
                AddWarningForDevicesThatShouldBeConnectedViaUSB(currentDeviceData, statuses);
                AddWarningsForMultipleDevices(currentDeviceData, statuses);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to process of adding DFU warnings.");
                }
            }
        }

        public void AddDeviceToCache(DeviceData currentDeviceData)
        {
            // Inactive devices are never cached, so they can't count as duplicates of another
            // device.
            if (IsDeviceInInactiveState(currentDeviceData))
            {
                return;
            }

            // TryAdd leaves an existing entry alone, so adding the same id again keeps its current
            // IsMultiDevice flag instead of resetting it to false.
            deviceCache.TryAdd(currentDeviceData.DeviceId, new DeviceCacheDfu { Vid = currentDeviceData.Vid, Pid = currentDeviceData.Pid, IsMultiDevice = false });
        }

        public void RemoveDeviceFromCache(DeviceData currentDeviceData)
        {
            // The query is lazy and only runs inside AddRange, after the removal; the key filter
            // already excludes this id, so that order doesn't change the result, and former
            // duplicates are found by vid and pid even if this device wasn't cached.
            var sameDevicesIds = FindMultipleDevicesIds(currentDeviceData);
            deviceCache.TryRemove(currentDeviceData.DeviceId, out _);
            
            duplicateDevicesToCheckDfuAfterDetachEvent.Clear();
            duplicateDevicesToCheckDfuAfterDetachEvent.AddRange(sameDevicesIds);
        }

        /// <summary>
        /// Returns the stored list itself when it has entries, otherwise a new empty list; any
        /// other enum value throws ArgumentOutOfRangeException.
        /// </summary>
        public IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName)
        {
            return eventName switch
            {
                DfuActionType.Detach => duplicateDevicesToCheckDfuAfterDetachEvent.Any()
                    ? duplicateDevicesToCheckDfuAfterDetachEvent
                    : new List<string>(),
                DfuActionType.Attach => duplicateDevicesToCheckDfuAfterAttachEvent.Any()
                    ? duplicateDevicesToCheckDfuAfterAttachEvent
                    : new List<string>(),
                _ => throw new ArgumentOutOfRangeException(nameof(eventName), eventName, "Invalid event type")
            };
        }

        /// <summary>
        /// Focus UC headphones don't work through Bluetooth. DFU is possible only through USB.
        /// </summary>
        private void AddWarningForDevicesThatShouldBeConnectedViaUSB(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            // Only this pid is checked, and only when the device is not connected directly over
            // USB.
            if (currentDeviceData.Pid == FocusUcHeadphonesPid && !currentDeviceData.IsConnectedDirectlyViaUsb)
            {
                statuses.Add(DFUWarning.ShouldBeConnectedViaUSB);
            }
        }
        /// <summary>
        /// Devices that doesn't have the same device id, but their vid and pid are the same and are both online.
        /// </summary>
        private void AddWarningsForMultipleDevices(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            // A device counts as a duplicate only while it is cached, which means only while it is
            // active.
            var sameDevicesIds = FindMultipleDevicesIds(currentDeviceData);

            // This device was queued by an earlier check of a device it shares vid and pid with;
            // it gets the warning if duplicates still exist and is then removed from the queue
            // without queueing anything else.
            if (duplicateDevicesToCheckDfuAfterAttachEvent.Contains(currentDeviceData.DeviceId))
            {
                if (sameDevicesIds.Any())
                {
                    statuses.Add(DFUWarning.MultipleDevices);
                    UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, true);
                }
                
                duplicateDevicesToCheckDfuAfterAttachEvent.Remove(currentDeviceData.DeviceId);
            }
            else
            {
                if (sameDevicesIds.Any())
                {
                    statuses.Add(DFUWarning.MultipleDevices);
                    UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, true);
                    
                    // Queues only duplicates that are neither flagged multi-device nor already
                    // queued. Example: A and B share vid and pid and B is cached; checking A
                    // warns, flags A and queues B; the later check of B takes the branch above,
                    // warns, flags B and removes it from the queue.
                    var devicesToUpdate = sameDevicesIds.Where(deviceId => !IsMultiDevice(deviceId)).Except(duplicateDevicesToCheckDfuAfterAttachEvent);
                    duplicateDevicesToCheckDfuAfterAttachEvent.AddRange(devicesToUpdate);
                }
                else
                {
                    // No duplicates remain, so a device flagged earlier loses its multi-device
                    // flag here.
                    UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, false);
                }
            }
        }
        
        private bool IsMultiDevice(string deviceId)
        {
            // An id that isn't cached counts as not multi-device.
            return deviceCache.TryGetValue(deviceId, out DeviceCacheDfu currentDevice) && currentDevice.IsMultiDevice;
        }

        private void UpdateDeviceCacheToMultiDevice(string deviceId, bool isMultiDevice)
        {
            // Does nothing for an id that isn't cached, such as an inactive device that
            // AddDeviceToCache skipped.
            if(deviceCache.TryGetValue(deviceId, out DeviceCacheDfu currentDevice))
            {
                currentDevice.IsMultiDevice = isMultiDevice;
            }
        }

        private IEnumerable<string> FindMultipleDevicesIds(DeviceData currentDeviceData)
        {
            // Returns a deferred query over the live concurrent dictionary, so each enumeration
            // sees the cache as it is at that moment.
            return deviceCache.Where(
                kvp => kvp.Value.Vid == currentDeviceData.Vid &&
                       kvp.Value.Pid == currentDeviceData.Pid &&
                       kvp.Key != currentDeviceData.DeviceId)
                .Select(kvp => kvp.Key);
        }

        /// <summary>
        /// Device that is not plugged or is in an inactive state or BT is disabled, no need for any check.
        /// </summary>
        private bool IsDeviceInInactiveState(DeviceData currentDeviceData)
        {
            // UpdatingDevice counts as inactive here but UpdatingFirmware does not, so a device in
            // UpdatingFirmware can still be cached.
            return currentDeviceData.State == DeviceState.NotPresent || 
                   !currentDeviceData.Attached ||
                   currentDeviceData.State == DeviceState.UpdatingDevice ||
                   currentDeviceData.State == DeviceState.BtDisabled;
        }
        
        public void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses,  ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall)
        {
            try
            {
                // Devices that aren't headsets default to false, so only a headset can get the
                // unknown-status warning; for a headset, a missing entry in deviceInCallStatus
                // gives null.
                bool? isDeviceCurrentlyInCall = false;
                if (currentDeviceData.DeviceType == DeviceType.Headset)
                {
                    isDeviceCurrentlyInCall = IsDeviceInCall(currentDeviceData.DeviceId, deviceInCallStatus);
                }

                // Read as (known and true) or currentlyInCall, so the global in-call flag adds
                // DeviceInCall for any device type even when its own status is unknown; the
                // unknown warning is added only when neither holds.
                if (isDeviceCurrentlyInCall.HasValue && isDeviceCurrentlyInCall.Value || currentlyInCall)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"[{currentDeviceData.DeviceId}] Device is in call currently");
                    }
                    statuses.Add(DFUWarning.DeviceInCall);
                }
                else if (!isDeviceCurrentlyInCall.HasValue)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"[{currentDeviceData.DeviceId}] Device call status is unknown");
                    }
                    statuses.Add(DFUWarning.DeviceCallStatusUnknown);
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation goes back to the caller instead of becoming a FailedToCheckIfInCall
                // warning.
                throw;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, $"[{currentDeviceData.DeviceId}] Error checking if device is in call");
                }

                statuses.Add(DFUWarning.FailedToCheckIfInCall);
            }
        }
        
        private bool? IsDeviceInCall(string deviceId, ConcurrentDictionary<string, bool> deviceInCallStatus)
        {
            // A missing entry maps to null rather than false, and CheckDeviceInCall turns that
            // null into DeviceCallStatusUnknown.
            if (!deviceInCallStatus.ContainsKey(deviceId))
            {
                return null;
            }
            
            var inCall = deviceInCallStatus[deviceId];
            return inCall;
        }

        /// <summary>
        /// If a device is unsupported it will be rejected from being updated.
        /// </summary>
        public bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses)
        {
            // The boolean lets the caller stop early, while the warning records why the device was
            // rejected.
            if (!dfuSupportedDevicesHelper.IsDeviceSupportedByExecutors(deviceData))
            {
                statuses.Add(DFUWarning.DeviceNotSupportedByExecutors);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used to validate whether the postpone DFU timeout has ended.
        /// If it has then the DFU can take place. If not, then informs.
        /// </summary>
        public void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses,
            ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs)
        {
            // No entry for the device gives PostponableByUser. With an entry, an active postpone
            // wins; otherwise the device is postponable only while postpones remain, and once they
            // are used up no postpone warning is added.
            if (deviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId,
                    out PostponeUpdateData postponeUpdateData))
            {
                if (IsPostponed(postponeUpdateData))
                {
                    statuses.Add(DFUWarning.PostponedByUser);
                    return;
                }

                if (CanPostpone(postponeUpdateData))
                {
                    statuses.Add(DFUWarning.PostponableByUser);
                    return;
                }
            }
            else
            {
                statuses.Add(DFUWarning.PostponableByUser);
            }
        }

        private static bool CanPostpone(PostponeUpdateData value)
        {
            // A limit of -1 means unlimited. Example: 3 allowed with 2 used gives true, and with 3
            // used gives false.
            return value.AllowedNumberOfPostpones == -1 || value.NumberOfPostpones < value.AllowedNumberOfPostpones;
        }

        private static bool IsPostponed(PostponeUpdateData value)
        {
            // A postpone stays active up to and including its end time, which is compared with
            // DateTime.UtcNow and so is read as UTC.
            return value.DateWhenPostponeFinishes != null && value.DateWhenPostponeFinishes >= DateTime.UtcNow;
        }
        
        /// <summary>
        /// Returns true only for a NotPresent device, after adding NotAttached; every other path
        /// returns false whether or not a warning was added.
        /// </summary>
        public bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            if (currentDeviceData.State == DeviceState.NotPresent)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"[{currentDeviceData.DeviceId}] Device is not attached anymore, ignoring");
                }
                statuses.Add(DFUWarning.NotAttached);
                return true;
            }

            // Earbuds with component state are judged only on both buds being Online; the else-if
            // chain then skips the overall state checks, so these earbuds never get DFUInProgress
            // or DeviceNotOnline here.
            if (currentDeviceData.DeviceType == DeviceType.Earbuds && currentDeviceData.MultiComponentState!= null)
            {
                //if at least one part is not responsive or has unknown state, skip doing DFU
                if (currentDeviceData.MultiComponentState.LeftEarbud != DeviceState.Online ||
                    currentDeviceData.MultiComponentState.RightEarbud != DeviceState.Online)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"[{currentDeviceData.DeviceId}] One of the earbuds is not online, left: {currentDeviceData.MultiComponentState.LeftEarbud}, right: {currentDeviceData.MultiComponentState.RightEarbud}, cannot perform DFU");
                    }
                    statuses.Add(DFUWarning.OneEarbudNotOnline);
                }
            }
            else if (currentDeviceData.State == DeviceState.UpdatingDevice || currentDeviceData.State == DeviceState.UpdatingFirmware)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"[{currentDeviceData.DeviceId}] Device is {currentDeviceData.State}, DFU is in progress");
                }
                statuses.Add(DFUWarning.DFUInProgress);
            }
            else if (currentDeviceData.State != DeviceState.Online)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"[{currentDeviceData.DeviceId}] Device is {currentDeviceData.State}, cannot perform DFU");
                }
                statuses.Add(DFUWarning.DeviceNotOnline);
            }

            return false;
        }
        
        public void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled)
        {
            // Adding CloudDisabled is the only effect on statuses; the log notes that product data
            // then comes from the local catalog.
            if (cloudConnectivityDisabled)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("[{DeviceId}] Fetching data from local product catalog", deviceData.DeviceId);
                }
                statuses.Add(DFUWarning.CloudDisabled);
            }
        }

        public void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
        {
            // These three handlers compare nothing themselves; each one only logs at debug level
            // and appends its warning.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, it's equal to {targetVersion}");
            }

            statuses.Add(DFUWarning.SameVersion);
        }

        public void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, is higher than {targetVersion}");
            }

            statuses.Add(DFUWarning.TargetedVersionLower);
        }

        public void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceId}] Firmware not available");
            }

            statuses.Add(DFUWarning.FirmwareNotAvailable);
        }
    }
}
