/*
 * Declares the warning-collection operations implemented by AutomaticNewerDFUWarningsProcessor.
 * These cover cache upkeep on attach and detach, lookup of the Ids to recheck after those events,
 * and checks that append DFUWarning values to a list the caller supplies.
 */
using LensControlService.DfuExecution.Executor;
using LensControlService.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LensControlService.DfuValidation;

public interface IAutomaticNewerDFUWarningsProcessor
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException for event types other than Attach and Detach.
    /// </summary>
    IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName);

    void AddDeviceToCache(DeviceData currentDeviceData);

    void RemoveDeviceFromCache(DeviceData deviceId);

    void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses);

    void CheckDeviceInCall(
        DeviceData currentDeviceData,
        List<DFUWarning> statuses,
        ConcurrentDictionary<string, bool> deviceInCallStatus,
        bool currentlyInCall);

    void CheckBatteryForDevice(string deviceId, List<DFUWarning> statuses, BatteryLevelsData batteryLevels);

    /// <summary>
    /// Returns false after adding the warning when the device is unsupported.
    /// </summary>
    bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData, List<DFUWarning> statuses);

    void ValidatePostponeStatus(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs);

    /// <summary>
    /// Returns true only for an unavailable device, and false in every other case even when a
    /// warning was added.
    /// </summary>
    bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses);

    void CheckCloudDisabled(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        bool cloudConnectivityDisabled);

    void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses);

    void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses);

    void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses);
}
