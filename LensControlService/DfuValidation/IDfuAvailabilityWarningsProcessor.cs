/*
 * Declares the contract for checks that decide whether a device may take a DFU. Most members take
 * one caller-owned List<DFUWarning>, so a caller can pass the same list through several checks for
 * one device.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using LensControlService.Utilities;

namespace LensControlService.DfuValidation
{
    public interface IDfuAvailabilityWarningsProcessor
    {
        IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName);
        void AddDeviceToCache(DeviceData currentDeviceData);
        void RemoveDeviceFromCache(DeviceData deviceId);
        void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses);
        /// <summary>
        /// The in-call state arrives both as a per-device map keyed by string and as a single flag,
        /// so callers must supply both.
        /// </summary>
        void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall);
        bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses);
        void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs);
        bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses);
        void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled);

        void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses);

        void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses);

        /// <summary>
        /// Takes only a string device id, not a DeviceData.
        /// </summary>
        void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses);
    }

}
