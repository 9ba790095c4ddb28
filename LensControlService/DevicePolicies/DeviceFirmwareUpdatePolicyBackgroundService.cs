/*
 * Runs firmware update policy handling on the event bus. The constructor subscribes under the
 * class name and registers blocking handlers for policy updates, device attachment, device
 * enumeration and application registration. Attachment, enumeration and registration events feed
 * Lens-id-to-device-id pairs into a shared processor. Policy updates are passed to the same
 * processor, which publishes its results through this subscription. ExecuteAsync awaits the
 * subscription's WaitForEventsAsync with the shutdown token, and disposal releases the
 * subscription.
 */
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LensControlService.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DevicePolicies
{
    public class DeviceFirmwareUpdatePolicyBackgroundService : BackgroundService
    {
        /// <summary>
        /// Guards Dispose(bool) so the subscription is disposed at most once.
        /// </summary>
        private bool isDisposed;

        private const string ServiceName = nameof(DeviceFirmwareUpdatePolicyBackgroundService);
        private readonly ILogger<DeviceFirmwareUpdatePolicyBackgroundService> logger;
        private readonly ISubscription subscription;
        private readonly IKeyValueDatabase database;
        private readonly DeviceFirmwareUpdatePolicyProcessor dfuPoliciesProcessor;

        public DeviceFirmwareUpdatePolicyBackgroundService(
            ILogger<DeviceFirmwareUpdatePolicyBackgroundService> logger,
            ILoggerFactory loggerFactory,
            IBus eventBus,
            IKeyValueDatabase database)
        {
            this.logger = logger;
            this.database = database;
            // The subscription is assigned before the processor is built because the processor is
            // given it for publishing; building the processor first would pass it a null field.
            this.subscription = eventBus.Subscribe(ServiceName)
                .RegisterBlocking<DevicePolicyUpdateReceived>(HandleDevicePolicyUpdateReceived)
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationRegistered);
            this.dfuPoliciesProcessor = new DeviceFirmwareUpdatePolicyProcessor(loggerFactory.CreateLogger<DeviceFirmwareUpdatePolicyProcessor>(), subscription, database);
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the subscription only on the first call and only when called with disposing
        /// set, while base.Dispose() runs on every call.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;
                if (disposing)
                {
                    subscription?.Dispose();
                }
            }

            base.Dispose();
        }

        /// <summary>
        /// Stores ApplicationId as a Lens id mapped to Component, in the same table that attached
        /// and enumerated devices fill.
        /// </summary>
        private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
        {
            dfuPoliciesProcessor.AddOrUpdateDevice(cloud.ApplicationId, cloud.Component);
        }

        protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting DeviceFirmwareUpdatePolicyBackgroundService");
            }
            try
            {
                // Returns when the subscription's wait ends; any exception is logged and rethrown
                // so the host sees the failure.
                await subscription.WaitForEventsAsync(gracefulShutdownToken);
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing DeviceFirmwareUpdatePolicyBackgroundService");
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Executing DeviceFirmwareUpdatePolicyBackgroundService failed");
                }
                throw;
            }
        }

        /// <summary>
        /// Wraps the base stop, which cancels ExecuteAsync's token and waits for it or for the
        /// given token, with logging; failures are rethrown.
        /// </summary>
        public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Stopping DeviceFirmwareUpdatePolicyBackgroundService");
            }
            try
            {
                await base.StopAsync(ungracefulShutdownToken);
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Stopped DeviceFirmwareUpdatePolicyBackgroundService");
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Stopping DeviceFirmwareUpdatePolicyBackgroundService failed");
                }
                throw;
            }
        }

        private void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived)
        {
            this.dfuPoliciesProcessor.Process(devicePolicyUpdateReceived.Policy);
        }

        /// <summary>
        /// Publishes the default postpone count keyed by the device's Lens id; nothing is sent when
        /// Properties is null.
        /// </summary>
        private void SendDefaultPostponeValuesForDevices(DeviceAttached deviceAttached)
        {
            if (deviceAttached.Properties != null)
            {
                subscription.Publish(new DeviceSoftwareSettingsUpdated()
                {
                    AllowUpdatePostponeTimes = Utilities.PostponeDefaults.AllowUpdatePostponeTimes.ToString(),
                    DeviceId = deviceAttached.Properties.LensDeviceId,
                });
            }
        }

        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            // A later attachment with the same Lens id overwrites the stored device id.
            dfuPoliciesProcessor.AddOrUpdateDevice(deviceAttached.Properties.LensDeviceId, deviceAttached.Properties.DeviceId);
            this.SendDefaultPostponeValuesForDevices(deviceAttached);
        }

        private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            // Each listed device is added or overwritten; devices absent from the list stay in the
            // table.
            foreach (var device in devicesEnumerated.DevicesProperties)
            {
                dfuPoliciesProcessor.AddOrUpdateDevice(device.LensDeviceId, device.DeviceId);
            }
        }
    }
}
