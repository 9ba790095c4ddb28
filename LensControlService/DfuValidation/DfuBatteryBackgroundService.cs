/*
 * Tracks whether each device's battery allows a DFU and announces it on the event bus. Each
 * settings metadata event is stored per device and then passed to TryGetInitialBatteryData. That
 * method publishes DeviceSettingValueRequested for listed battery settings not yet read, or
 * reports the device sufficient once when none are listed. Incoming DeviceSettingValueRead events
 * are parsed into a level and a charging flag, which become a readiness flag. A
 * DfuBatterySufficiencyChanged event is published on the first reading and whenever that flag
 * flips, and both handlers share the per-device dictionaries and bag.
 */
using System.Collections.Concurrent;
using System.Linq;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuValidation
{
    public class DfuBatteryBackgroundService: EventHandlingBackgroundService
    {
        private const string ServiceName = "DfuBatteryBackgroundService";
        /// <summary>
        /// Holds the latest metadata per device id; each new read replaces the previous one.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceSettingsMetadataRead> deviceSettingMetadata = new();
        /// <summary>
        /// These three dictionaries hold the last readiness per device for the singular, left and
        /// right settings; a key being present also marks that a reading arrived, which stops
        /// TryGetInitialBatteryData from asking again.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> deviceSBatteryLevelAcceptable = new();
        private readonly ConcurrentDictionary<string, bool> deviceLEBatteryLevelAcceptable = new();
        private readonly ConcurrentDictionary<string, bool> deviceREBatteryLevelAcceptable = new();
        /// <summary>
        /// Ids already reported sufficient because they list no battery setting, so later metadata
        /// reads don't publish for them again.
        /// </summary>
        private readonly ConcurrentBag<string> deviceNoBatteryLevel = new();


        public DfuBatteryBackgroundService(ILogger<DfuBatteryBackgroundService> logger, IBus eventBus)
            : base(logger, ServiceName, eventBus, ShutdownTimeouts.DefaultBackgroundService)
        {
            // Both event types arrive through this subscription, and every request and sufficiency
            // event below is published through it.
            subscription
                .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingEvent)
                .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
            this.logger = logger;
        }

        private void HandleDeviceSettingEvent(DeviceSettingValueRead device)
        {
            UpdateDeviceSetting(device.DeviceId, device.Setting);
        }

        private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
        {
            UpdateDeviceSettingsMetadata(metadata);
        }

        private void TryGetInitialBatteryData(string deviceId)
        {
            if (!deviceSettingMetadata.ContainsKey(deviceId))
            {
                return;
            }

            // The singular battery is checked first and returns after one request, so earbud
            // settings aren't requested in the same call.
            if (deviceSettingMetadata[deviceId].SettingsMetadata
                    .Count(x => x.Name == "Singular Battery Info") > 0
                && !deviceSBatteryLevelAcceptable.ContainsKey(deviceId))
            {
                GetDeviceSetting(deviceId, "Singular Battery Info");
                return;
            }

            if (deviceSettingMetadata[deviceId].SettingsMetadata
                    .Count(x => x.Name == "Left Earbud Battery Info") > 0
                && !deviceLEBatteryLevelAcceptable.ContainsKey(deviceId))
            {
                // When the left setting is listed and unread, both earbud settings are requested
                // together.
                GetDeviceSetting(deviceId, "Left Earbud Battery Info");
                GetDeviceSetting(deviceId, "Right Earbud Battery Info");
                return;
            }

            // Reached when the right setting is unread and the left is either unlisted or already
            // read; both are again requested.
            if (deviceSettingMetadata[deviceId].SettingsMetadata
                    .Count(x => x.Name == "Right Earbud Battery Info") > 0
                && !deviceREBatteryLevelAcceptable.ContainsKey(deviceId))
            {
                GetDeviceSetting(deviceId, "Left Earbud Battery Info");
                GetDeviceSetting(deviceId, "Right Earbud Battery Info");
                return;
            }
            
            // A stored reading or an earlier no-battery mark means there is nothing more to
            // request.
            if (deviceSBatteryLevelAcceptable.ContainsKey(deviceId) ||
                deviceLEBatteryLevelAcceptable.ContainsKey(deviceId) ||
                deviceREBatteryLevelAcceptable.ContainsKey(deviceId) ||
                deviceNoBatteryLevel.Contains(deviceId))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Didn't ask for settings, already received them");
                }
                return;
            }
            
            // Reached only when the metadata lists no battery setting at all, so a device without
            // a battery is reported sufficient exactly once.
            deviceNoBatteryLevel.Add(deviceId);
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{DeviceId}] Device don't have any battery level, assuming battery is sufficient",
                    deviceId);
            }

            subscription.Publish(new DfuBatterySufficiencyChanged()
            {
                DeviceId = deviceId,
                Sufficient = true
            });
        }


        private void UpdateDeviceSetting(string deviceId, Setting setting)
        {
            // Values of every setting arrive here; only the three battery settings are handled.
            if (setting.Name != "Singular Battery Info" 
                && setting.Name != "Left Earbud Battery Info" 
                && setting.Name != "Right Earbud Battery Info")
            {
                return;
            }

            if (setting.ValueCompound == null || setting.ValueCompound.Exists(x => x.Name == "Level") == false)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"[{deviceId}] Device setting {setting.Name} have unknown composition");
                }
                return;
            }

            // A missing Charging entry or a null bool counts as not charging; the Level entry is
            // known to exist, so batteryLevel is -1 only if its ValueInt is null or -1.
            var charging = setting.ValueCompound.FirstOrDefault(x => x.Name == "Charging")?.ValueBool ?? false;
            var batteryLevel = setting.ValueCompound.FirstOrDefault(x => x.Name == "Level")?.ValueInt ?? -1;            

            if (batteryLevel == -1)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"[{deviceId}] Device setting {setting.Name} have unknown value");
                }
                // An unknown level while charging is published as sufficient without being stored,
                // so the stored readiness and the change test stay as they were; an unknown level
                // without charging publishes nothing.
                if (charging)
                {
                    subscription.Publish(new DfuBatterySufficiencyChanged()
                    {
                        DeviceId = deviceId,
                        Sufficient = true
                    });
                }
                return;
            }

            // Each reading updates only its own dictionary, yet all three publish under the same
            // device id.
            if (setting.Name == "Singular Battery Info")
            {
                UpdateBatteryLevel(deviceSBatteryLevelAcceptable,deviceId,batteryLevel,charging);
            }

            if (setting.Name == "Left Earbud Battery Info")
            {
                UpdateBatteryLevel(deviceLEBatteryLevelAcceptable,deviceId,batteryLevel,charging);
            }

            if (setting.Name == "Right Earbud Battery Info")
            {
                UpdateBatteryLevel(deviceREBatteryLevelAcceptable,deviceId,batteryLevel,charging);
            }
        }

        private void UpdateBatteryLevel(ConcurrentDictionary<string, bool> batteryDataCollection, string deviceId, long batteryLevel,
            bool isCharging)
        {
            // Example: level 49 without charging gives false, 49 while charging gives true, and 50
            // gives true either way.
            bool battery_ready = isCharging || TemporaryBatteryHelper.IsSufficientLevel(batteryLevel);
            // The first reading for an id always publishes; later readings publish only when
            // readiness flips, so repeated equal readings stay silent.
            if (batteryDataCollection.TryGetValue(deviceId, out var batteryValue))
            {
                // The change test compares the stored readiness with the new one, charging
                // included.
                if (battery_ready != batteryValue)
                {
                    batteryDataCollection[deviceId] = battery_ready;
                    subscription.Publish(new DfuBatterySufficiencyChanged()
                    {
                        DeviceId = deviceId,
                        Sufficient = battery_ready
                    });
                }
            }
            else
            {
                batteryDataCollection[deviceId] = battery_ready;
                subscription.Publish(new DfuBatterySufficiencyChanged()
                {
                    DeviceId = deviceId,
                    Sufficient = battery_ready
                });
            }
        }

        private void GetDeviceSetting(string deviceId, string settingName)
        {
            // Publishes the request and returns; this class only reacts if a
            // DeviceSettingValueRead for the setting arrives later.
            subscription.Publish(new DeviceSettingValueRequested()
            {
                DeviceId = deviceId,
                SettingName = settingName
            });
        }

        private void UpdateDeviceSettingsMetadata(DeviceSettingsMetadataRead metadata)
        {
            // Always stores the newest metadata, so the battery request logic runs again on every
            // metadata read.
            if (deviceSettingMetadata.ContainsKey(metadata.DeviceId))
            {
                deviceSettingMetadata[metadata.DeviceId] = metadata;
            }
            else
            {
                deviceSettingMetadata.TryAdd(metadata.DeviceId, metadata);
            }

            TryGetInitialBatteryData(metadata.DeviceId);
        }
    }
}
