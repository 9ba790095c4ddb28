/*
 * Combines in-call reports from three sources into one flag and publishes it as an InCallUpdated
 * event. Setting reads feed the Bluetooth and RestOverHID sources, and softphone updates feed
 * CallControl. Each accepted value is stored per source, and the flag is recomputed as the OR of
 * all sources. Attach, update and detach events separately keep device data keyed by device id.
 */
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.InCallStateHandling
{
    public class InCallStateBackgroundService : EventHandlingBackgroundService
    {
        private readonly ConcurrentDictionary<InCallStatusSource, bool> inCallStatusBySource;
        private readonly ConcurrentDictionary<string, DeviceData> devices;

        public InCallStateBackgroundService(
            ILogger<InCallStateBackgroundService> logger,
            IBus eventBus,
            TimeSpan? taskCompletionTimeout = null) : base(
                logger,
                "InCallStateBackgroundService",
                eventBus,
                taskCompletionTimeout)
        {
            // Seeding every source with false makes the combined flag start as not in call, and
            // lets the indexer read in UpdateRestOverHIDInCallStatus always find its key.
            inCallStatusBySource = new ConcurrentDictionary<InCallStatusSource, bool>
            {
                [InCallStatusSource.Bluetooth] = false,
                [InCallStatusSource.CallControl] = false,
                [InCallStatusSource.RestOverHID] = false
            };
            devices = new ConcurrentDictionary<string, DeviceData>();
            subscription.RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingValueRead);
            subscription.RegisterBlocking<SoftphoneInCallUpdated>(HandleSoftphoneInCallUpdated);
            subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent);
            subscription.RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent);
            subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetachedEvent);
        }

        private void HandleDeviceSettingValueRead(DeviceSettingValueRead deviceSettingValueRead)
        {
            // Setting names are matched case-insensitively, and reads of any other setting are
            // ignored.
            if (EqualsIgnoreCase(deviceSettingValueRead.Setting.Name, "Headset Call Status"))
            {
                UpdateBluetoothInCallStatus(deviceSettingValueRead.Setting);
            }
            else if (EqualsIgnoreCase(deviceSettingValueRead.Setting.Name, "Call Status Check InCall"))
            {
                UpdateRestOverHIDInCallStatus(deviceSettingValueRead.Setting);
            }
        }

        private void HandleSoftphoneInCallUpdated(SoftphoneInCallUpdated softphoneInCallUpdated)
        {
            UpdateInCallStatus(InCallStatusSource.CallControl, softphoneInCallUpdated.InCall);
        }

        private void UpdateBluetoothInCallStatus(Setting setting)
        {
            // A missing or empty struct array leaves the stored Bluetooth status unchanged and
            // publishes nothing.
            if (setting.ValueStructArray == null || setting.ValueStructArray.Length == 0) { return; }

            // Flattens the nested struct array and keeps only the entries named State, taken from
            // every element.
            List<BusListSettingsValueCompound> compoundSettings = setting.ValueStructArray
                .SelectMany(compoundSettings => compoundSettings)
                .Where(compoundSetting => EqualsIgnoreCase(compoundSetting.Name, "State"))
                .ToList();
            if (compoundSettings.Count == 0) { return; }

            // Any State other than Idle means in call, so states Idle and Active give true and
            // only Idle entries give false; a null Value formats as an empty string and so counts
            // as in call.
            bool isInCall = compoundSettings.Any(compoundSetting =>
                !EqualsIgnoreCase($"{compoundSetting.Value}", "Idle"));
            UpdateInCallStatus(InCallStatusSource.Bluetooth, isInCall);
        }

        private void UpdateRestOverHIDInCallStatus(Setting setting)
        {
            // A null boolean value is treated as not in call.
            bool isInCall = setting.ValueBool ?? false;
            // Unlike the other sources, RestOverHID publishes only on a change: reading false
            // after start publishes nothing, while a later true publishes once.
            if (isInCall != inCallStatusBySource[InCallStatusSource.RestOverHID])
            {
                UpdateInCallStatus(InCallStatusSource.RestOverHID, isInCall);
            }
        }

        private void UpdateInCallStatus(InCallStatusSource inCallEventSource, bool isInCall)
        {
            // The value must be stored before publishing, because the published flag is recomputed
            // from the map.
            inCallStatusBySource[inCallEventSource] = isInCall;
            PublishInCallUpdatedEvent();
        }

        private void PublishInCallUpdatedEvent()
        {
            // Bluetooth true with the other two false gives IsInCall true; the flag is false only
            // when every source is false.
            bool isInCall = inCallStatusBySource.Values.Any(status => status);
            InCallUpdated inCallUpdated = new InCallUpdated()
            {
                IsInCall = isInCall
            };
            subscription.Publish(inCallUpdated);
        }

        private static bool EqualsIgnoreCase(string value, string expectedValue)
        {
            // Uses an invariant-culture, case-insensitive comparison, and a null value compares
            // unequal to the expected text.
            return string.Equals(value, expectedValue, StringComparison.InvariantCultureIgnoreCase);
        }

        private void HandleDeviceAttachedEvent(DeviceAttached device)
        {
            AddOrUpdateDevice(device.Properties);
        }

        private void HandleDeviceUpdatedEvent(DeviceUpdated device)
        {
            AddOrUpdateDevice(device.Properties);
        }

        private void HandleDeviceDetachedEvent(DeviceDetached device)
        {
            RemoveDevice(device.Properties);
        }

        private void AddOrUpdateDevice(DeviceData deviceData)
        {
            try
            {
                // The latest data replaces any entry stored under the same DeviceId; a null id
                // makes ConcurrentDictionary throw, which the catch logs instead of letting it
                // escape the handler.
                devices.AddOrUpdate(
                    deviceData.DeviceId,
                    deviceData,
                    (existingKey, existingVal) => { return deviceData; });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Exception thrown while adding/updating device: {Message}", ex.Message);
                }
            }
        }

        private void RemoveDevice(DeviceData deviceData)
        {
            try
            {
                // Removing an id that was never stored just returns false, which is discarded.
                devices.TryRemove(deviceData.DeviceId, out _);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Exception thrown while removing device: {Message}", ex.Message);
                }
            }
        }
    }
}
