/*
 * Keeps a set of SettingStatus flags for each device and publishes a DeviceStatusUpdate whenever a
 * device's set actually changes. A device is tracked from DeviceAttached until DeviceDetached, and
 * DFU responses for untracked devices are ignored. A DFU status response makes the mapped lock
 * flags match the warnings it reports. A call-state update adds or removes WarningOnDialogBox on
 * every tracked device.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices;

public class SettingsStatusesBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Maps each device id to its current statuses. The dictionary is concurrent, but each value is
    /// a plain HashSet that the handlers change in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<SettingStatus>> deviceIdToStatuses = new();
    /// <summary>
    /// Maps each DFU warning handled here to its status. Warnings missing from this map never
    /// change a device's set.
    /// </summary>
    private readonly Dictionary<DFUWarning, SettingStatus> dfuWarningToDeviceStatus = new Dictionary<DFUWarning, SettingStatus>()
    {
        {DFUWarning.LockedByCallControl, SettingStatus.LockedByCallControl },
        {DFUWarning.LockedByTouchControls, SettingStatus.LockedByTouchControls },
        {DFUWarning.LockedByBatteryLevelTooLow, SettingStatus.LockedByBatteryLevelTooLow },
        {DFUWarning.LockedByDongleOutput, SettingStatus.LockedByDongleOutput },
        {DFUWarning.LockedByDownlink, SettingStatus.LockedByDownlink },
        {DFUWarning.LockedByFWUpgrade, SettingStatus.LockedByFWUpgrade },
        {DFUWarning.LockedByInitialization, SettingStatus.LockedByInitialization },
        {DFUWarning.LockedByPendingSensorUpdate, SettingStatus.LockedByPendingSensorUpdate },
        {DFUWarning.LockedByProtocol, SettingStatus.LockedByProtocol },
        {DFUWarning.LockedBySettings, SettingStatus.LockedBySettings },
        {DFUWarning.LockedByWornState, SettingStatus.LockedByWornState },
        {DFUWarning.LockedByCallWithEarbuds, SettingStatus.LockedByCallWithEarbuds },
        {DFUWarning.LockedByCharging, SettingStatus.LockedByCharging },
    };

    public SettingsStatusesBackgroundService(ILogger<SettingsStatusesBackgroundService> logger, IBus eventBus)
        : base(logger, nameof(SettingsStatusesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
    {
        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
        subscription.RegisterBlocking<DeviceDFUStatusResponse>(HandleDeviceDFUStatusResponse);
        subscription.RegisterBlocking<InCallUpdated>(HandleInCallUpdated);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // TryAdd keeps the existing set if the same id is attached again, so its statuses survive.
        // A new device starts with an empty set, and nothing is published.
        deviceIdToStatuses.TryAdd(deviceAttached.Properties.DeviceId, new HashSet<SettingStatus>());
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Removing the entry discards the device's statuses without publishing an update.
        deviceIdToStatuses.TryRemove(deviceDetached.Properties.DeviceId, out _);
    }

    private void HandleDeviceDFUStatusResponse(DeviceDFUStatusResponse deviceDFUStatusResponse)
    {
        // Pairs each mapped status with whether its warning appears in the response. The query is
        // lazy and only runs in the loop below, after the tracked-device check.
        var deviceDFUWarningStatuses = dfuWarningToDeviceStatus.Select(x => (x.Value, deviceDFUStatusResponse.Statuses.Contains(x.Key)));

        var deviceId = deviceDFUStatusResponse.DeviceId;
        if (!deviceIdToStatuses.ContainsKey(deviceId))
        {
            return;
        }

        bool anyChanges = false;
        // Each mapped status is made to match the response, so the response acts as the full list
        // of current warnings. For example, a set of {LockedByCharging} and a response of
        // [LockedByFWUpgrade] adds LockedByFWUpgrade, removes LockedByCharging and publishes one
        // update.
        foreach (var (deviceStatus, deviceHasStatus) in deviceDFUWarningStatuses)
        {
            if (deviceHasStatus)
            {
                bool added = deviceIdToStatuses[deviceId].Add(deviceStatus);
                anyChanges = anyChanges || added;
            }
            else
            {
                bool removed = deviceIdToStatuses[deviceId].Remove(deviceStatus);
                anyChanges = anyChanges || removed;
            }
        }
        // Publishes once per response at most, and not at all when the set already matched.
        if (anyChanges)
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void HandleInCallUpdated(InCallUpdated inCallUpdated)
    {
        // WarningOnDialogBox is not a value in the DFU map, so DFU responses neither set nor clear
        // it.
        if (inCallUpdated.IsInCall)
        {
            AddStatusToAllDevices(SettingStatus.WarningOnDialogBox);
        }
        else
        {
            RemoveStatusFromAllDevices(SettingStatus.WarningOnDialogBox);
        }
    }

    private void AddStatusToDevice(string deviceId, SettingStatus deviceStatus)
    {
        // The indexer requires the device to be tracked; the only callers pass keys taken from
        // enumerating the dictionary itself.
        bool anyChanges = deviceIdToStatuses[deviceId].Add(deviceStatus);
        if (anyChanges)
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void RemoveStatusFromDevice(string deviceId, SettingStatus deviceStatus)
    {
        bool anyChanges = deviceIdToStatuses[deviceId].Remove(deviceStatus);
        if (anyChanges)
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void AddStatusToAllDevices(SettingStatus deviceStatus)
    {
        // Each device publishes separately, and only if adding the status changed its set.
        foreach (var device in deviceIdToStatuses)
        {
            AddStatusToDevice(device.Key, deviceStatus);
        }
    }

    private void RemoveStatusFromAllDevices(SettingStatus deviceStatus)
    {
        // Devices that did not have the status produce no update.
        foreach (var device in deviceIdToStatuses)
        {
            RemoveStatusFromDevice(device.Key, deviceStatus);
        }
    }

    private void PublishDeviceStatusUpdate(string deviceId)
    {
        // If the device is no longer tracked, nothing is published.
        if (deviceIdToStatuses.TryGetValue(deviceId, out var statuses))
        {
            subscription.Publish(new DeviceStatusUpdate
            {
                DeviceId = deviceId,
                Statuses = statuses
            });
        }
    }
}
