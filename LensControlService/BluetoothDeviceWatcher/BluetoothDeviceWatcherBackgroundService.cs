/*
 * Watches for pairing requests raised by a filter-driver listener and starts the pairing app on a
 * thread-pool task. It skips the launch when a client registered under that device's name is
 * already present. The constructor hooks the listener event and subscribes to three bus messages.
 * ExecuteAsync starts the subscription wait, blocks until the manufacturer check sets
 * manufacturerChecked, and only then starts the listener. Register and unregister messages keep
 * registeredClients current, and ProcessBthDevice reads it. StopAsync cancels the linked token,
 * releases the manufacturer wait and detaches the listener; the manufacturer check also calls it
 * when the board vendor does not match.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using LensControlService.Utilities.Impersonation;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities.Database;
using Microsoft.Extensions.Configuration;

namespace LensControlService.BluetoothDeviceWatcher
{
    public class BluetoothDeviceWatcherBackgroundService : BackgroundService
    {
        private const string ServiceName = "BluetoothDeviceWatcherBackgroundService";
        private const string HPBIOSManufacturerName = "IXVEVO";

        private readonly ILogger<BluetoothDeviceWatcherBackgroundService> logger;
        private readonly ISubscription subscription;
        private readonly ConcurrentDictionary<string, DeviceAttached> deviceIdToDeviceData = new();
        /// <summary>
        /// Keys are client names from ClientRegistered messages and the values are ignored. The
        /// dictionary acts as a concurrent set, checked against the name built by
        /// AppNameRegistrationHelper.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> registeredClients = new();
        private readonly UiAppStarter uiAppStarter;
        private readonly IFilterDriverNotificationListener filterDriverNotificationListener;
        private readonly TasksTracker tasksTracker = new();
        /// <summary>
        /// Captured in ExecuteAsync so device tasks can return early once host shutdown begins; it
        /// holds the default token until then.
        /// </summary>
        private CancellationToken gracefulShutdownToken;
        /// <summary>
        /// Replaced in ExecuteAsync by a source linked to the host token, so either host shutdown
        /// or StopAsync cancels the subscription wait.
        /// </summary>
        private CancellationTokenSource linkedCancellationToken;
        /// <summary>
        /// Overwritten in the constructor by the configuration value, which is null when the key is
        /// absent; null is handled the same as false.
        /// </summary>
        private readonly bool? runHpPairOnNonHPBIOSManufacturer = false; // false - Only run IXVEVO Pair on IXVEVO BIOS manufacturer, true - Run IXVEVO Pair on any laptop.
        private readonly IEnvironmentProvider environmentProvider;
        /// <summary>
        /// Gate that ExecuteAsync blocks on. It is set either by a passing manufacturer check or by
        /// StopAsync, so the wait does not outlast a stop request.
        /// </summary>
        private readonly ManualResetEventSlim manufacturerChecked;
        /// <summary>
        /// Read by ExecuteAsync only after manufacturerChecked is set; it stays false when
        /// StopAsync opens the gate instead.
        /// </summary>
        private bool isHpManufacturer = false;

        public BluetoothDeviceWatcherBackgroundService(IBus eventBus, ILogger<BluetoothDeviceWatcherBackgroundService> logger,
            UiAppStarter uiAppStarter, IFilterDriverNotificationListener filterDriverNotificationListener, IConfiguration configuration, IEnvironmentProvider environmentProvider)
        {
            this.logger = logger;
            this.uiAppStarter = uiAppStarter;
            this.filterDriverNotificationListener = filterDriverNotificationListener;
            this.environmentProvider = environmentProvider;
            // Attached before ExecuteAsync runs, but the listener itself is only started once the
            // manufacturer check passes.
            filterDriverNotificationListener.OnDeviceInitiatedPairing += BluetoothAdvertisementDetectorBackgroundService_OnBthDeviceDetected;
            runHpPairOnNonHPBIOSManufacturer = configuration.GetValue<bool?>("RunHpPairOnNonHPBIOSManufacturer");
            manufacturerChecked = new ManualResetEventSlim();
            linkedCancellationToken = new CancellationTokenSource();
            subscription = eventBus
                .Subscribe(ServiceName)
                .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
                .RegisterBlocking<ClientUnregistered>(HandleClientUnregistered)
                .RegisterBlocking<SystemInformationCollected>(HandleSystemInformationCollected);
        }

        /// <summary>
        /// The Development environment or a true configuration flag skip the board check. Otherwise
        /// only a base board manufacturer equal to HPBIOSManufacturerName opens the gate, and any
        /// other value stops the service.
        /// </summary>
        private void HandleSystemInformationCollected(SystemInformationCollected collected)
        {
            if(environmentProvider.Application == Microsoft.Extensions.Hosting.Environments.Development)
            {
                ContinueWithPairingFunctionality();
            }
            else if (runHpPairOnNonHPBIOSManufacturer != null && runHpPairOnNonHPBIOSManufacturer.Value)
            {
                ContinueWithPairingFunctionality();
            }
            else
            {
                if (collected.SystemInformation.BaseBoardManufacturer != HPBIOSManufacturerName)
                {
                    // StopAsync runs on the thread pool without being awaited, so this handler
                    // returns at once. StopAsync then sets manufacturerChecked, which lets
                    // ExecuteAsync leave its wait with isHpManufacturer still false.
                    Task.Run(async () => { await StopAsync(default); });
                }
                else
                {
                    ContinueWithPairingFunctionality();
                }
            }
        }

        /// <summary>
        /// The flag is written before the event is set, so ExecuteAsync sees true when its wait
        /// returns.
        /// </summary>
        private void ContinueWithPairingFunctionality()
        {
            isHpManufacturer = true;
            manufacturerChecked.Set();
        }

        private void HandleClientUnregistered(ClientUnregistered unregistered)
        {
            registeredClients.TryRemove(unregistered.Name, out _);
        }

        /// <summary>
        /// TryAdd ignores a duplicate name and TryRemove ignores an unknown one, so repeated
        /// messages leave the set unchanged.
        /// </summary>
        private void HandleClientRegistered(ClientRegistered registered)
        {
            registeredClients.TryAdd(registered.Name, true);
        }

        private void BluetoothAdvertisementDetectorBackgroundService_OnBthDeviceDetected(DetectedBluetoothDevice detectedDevice)
        {
            // The listener callback returns at once; tasksTracker keeps the task so ExecuteAsync
            // can wait for it before finishing.
            tasksTracker.Add(Task.Run(() => { ProcessBthDevice(detectedDevice); }));
        }

        protected override async Task ExecuteAsync(CancellationToken gracefulShutdown)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting {@ServiceName}", ServiceName);
            }

            linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdown);
            gracefulShutdownToken = gracefulShutdown;

            // Started and tracked before the blocking manufacturer wait below, using the linked
            // token so StopAsync can cancel it.
            Task waitForEventsAsyncTask = tasksTracker.Add(subscription.WaitForEventsAsync(linkedCancellationToken.Token));

            try
            {
                // Synchronous wait. If the host token is cancelled first, it throws
                // OperationCanceledException, which the catch logs as an error.
                manufacturerChecked.Wait(gracefulShutdown);

                if (isHpManufacturer)
                {
                    // StartListeningForBthDevices completes synchronously, so this await returns
                    // immediately and the method moves on to the subscription wait.
                    await tasksTracker.Add(StartListeningForBthDevices(gracefulShutdown));
                    await waitForEventsAsyncTask;
                }
                else if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Stopping {@ServiceName} due to non IXVEVO manufacturer", ServiceName);
                }
                // Bounded wait for device tasks and the subscription task, reached on both the
                // matching and the non-matching manufacturer paths.
                tasksTracker.WaitForAllTasksToComplete(ShutdownTimeouts.DfuExecutionBackgroundService);
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing {@ServiceName}", ServiceName);
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error during ExecuteAsync for {@ServiceName}", ServiceName);
                }
            }
            finally
            {
                // Runs on every exit, including the non-matching path and after an exception.
                subscription.Dispose();
            }
        }

        /// <summary>
        /// Cancelling the linked token ends the subscription wait, and setting manufacturerChecked
        /// releases a blocked ExecuteAsync. The event is detached before the listener stops, so no
        /// new device tasks are queued. base.StopAsync then cancels the ExecuteAsync token and
        /// waits for it or for ungracefulShutdownToken; failures are logged and rethrown.
        /// </summary>
        public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Stopping {@ServiceName}", ServiceName);
            }

            try
            {
                linkedCancellationToken.Cancel();
                manufacturerChecked.Set();
                filterDriverNotificationListener.OnDeviceInitiatedPairing -= BluetoothAdvertisementDetectorBackgroundService_OnBthDeviceDetected;
                filterDriverNotificationListener.StopFilterDriverListener();
                await base.StopAsync(ungracefulShutdownToken);
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Stopped {@ServiceName}", ServiceName);
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Stopping {@ServiceName} failed", ServiceName);
                }
                throw;
            }
        }

        /// <summary>
        /// The token is unused; the listener starts synchronously and the returned task is already
        /// complete.
        /// </summary>
        private Task StartListeningForBthDevices(CancellationToken gracefulShutdown)
        {
            filterDriverNotificationListener.StartFilterDriverListener();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on one thread-pool task per detection. The array passes MAC address, device id and
        /// Bluetooth type to uiAppStarter in that order.
        /// </summary>
        private void ProcessBthDevice(DetectedBluetoothDevice detectedDevice)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("ProcessBthDevice: ({@MacAddress}, {@DeviceId}, {@DevBtType})", detectedDevice.macAddress, detectedDevice.deviceId, detectedDevice.devBtType);
            }

            string[] deviceData = new[]
            {
                detectedDevice.macAddress,
                detectedDevice.deviceId,
                detectedDevice.devBtType,
            };

            if (gracefulShutdownToken.IsCancellationRequested)
            {
                return;
            }

            // Example: MAC 66:55:44:33:22:11 and device id 4660 give the prefix, MAC and id joined
            // by underscores. A ClientRegistered name must equal this to suppress a launch.
            string newHPpairNamePrepared = AppNameRegistrationHelper.PrepareHpPairName(detectedDevice.macAddress, detectedDevice.deviceId);
            if (registeredClients.ContainsKey(newHPpairNamePrepared))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Application IXVEVO Pair is already running for device data: {@MacAddress} {@DeviceId}",
                        detectedDevice.macAddress, detectedDevice.deviceId);
                }

                return;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Collection doesn't have {@NewRegisteredNamePrepared}, starting Hp Pair instance",
                    newHPpairNamePrepared);
            }

            uiAppStarter.TryStartHpPairApp(deviceData);
        }

        #region Dispose logic

        private bool isDisposed = false;

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// isDisposed limits disposal of the subscription, event and token source to the first
        /// call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;
                if (disposing)
                {
                    subscription?.Dispose();
                    manufacturerChecked?.Dispose();
                    linkedCancellationToken?.Dispose();
                }
            }
            base.Dispose();
        }

        #endregion
    }
}
