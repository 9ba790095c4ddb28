/*
 * Hosts the device settings policy pipeline as a long-running service. The constructor subscribes
 * to four bus events and gives the same subscription to a policy processor, which publishes its
 * requests through it. Device attach, update and enumeration events fill the processor's
 * lens-ID-to-device-ID map. Policy events become setting requests only for devices already in that
 * map. ExecuteAsync only waits on the subscription until shutdown, and disposal releases the
 * subscription.
 */
namespace LensControlService.DeviceSettingsPoliciesService;

using Events;
using Interfaces.Database;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Represents a background service for managing device settings policies.
/// </summary>
public class DeviceSettingsPoliciesBackgroundService : BackgroundService
{
    /// <summary>
    /// Used both as the subscription name on the bus and in every log message.
    /// </summary>
    private const string ServiceName = "DeviceSettingsPoliciesBackgroundService";
    private readonly ILogger<DeviceSettingsPoliciesBackgroundService> logger;
    private readonly ISubscription subscription;

    /// <summary>
    /// Concrete file system wrapper created here; the processor uses it once, in its constructor,
    /// to read the settings map file.
    /// </summary>
    private readonly Utilities.Wrappers.FileSystem fileSystem = new Utilities.Wrappers.FileSystem();
    private readonly IKeyValueDatabase database;
    private readonly DeviceSettingsPolicyProcessor deviceSettingsProcessor;
    private bool isDisposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceSettingsPoliciesBackgroundService"/> class.
    /// </summary>
    /// <param name="logger">The logger for logging information and errors.</param>
    /// <param name="loggerFactory">The logger factory for creating loggers.</param>
    /// <param name="eventBus">The event bus for publishing and subscribing to events.</param>
    /// <param name="database">Database for persisting data.</param>
    public DeviceSettingsPoliciesBackgroundService(
        ILogger<DeviceSettingsPoliciesBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        IKeyValueDatabase database)
    {
        this.logger = logger;
        this.database = database;
        // The subscription is built before the processor because the processor publishes its
        // setting requests through this same subscription.
        this.subscription = eventBus.Subscribe(ServiceName)
            .RegisterBlocking<DevicePolicyUpdateReceived>(this.HandleDevicePolicyUpdateReceived)
            .RegisterBlocking<DeviceAttached>(this.HandleDeviceAttached)
            .RegisterBlocking<DeviceUpdated>(this.HandleDeviceUpdated)
            .RegisterBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated);
        // Its constructor reads and parses the settings map file, so a failure there propagates
        // out of this constructor.
        this.deviceSettingsProcessor = new DeviceSettingsPolicyProcessor(
            loggerFactory.CreateLogger<DeviceSettingsPolicyProcessor>(),
            this.subscription,
            this.fileSystem);
    }

    /// <summary>
    /// Disposes the object and suppresses finalization.
    /// </summary>
    public override sealed void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Executes the background service.
    /// </summary>
    /// <param name="gracefulShutdownToken">The cancellation token for graceful shutdown.</param>
    /// <returns>A task that represents the execution of the background service.</returns>
    protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("Starting {@ServiceName}", ServiceName);
        }

        try
        {
            // The handlers registered in the constructor do the work; this method only waits on
            // the subscription with the shutdown token.
            await this.subscription.WaitForEventsAsync(gracefulShutdownToken);
            if (this.logger.IsEnabled(LogLevel.Warning))
            {
                this.logger.LogWarning("Finished executing {@ServiceName}", ServiceName);
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(ex, "Executing {@ServiceName} failed", ServiceName);
            }

            // Rethrown after logging so the failed ExecuteAsync task carries the exception to the
            // hosting infrastructure.
            throw;
        }
    }

    /// <inheritdoc/>
    public async override Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (this.logger.IsEnabled(LogLevel.Warning))
        {
            this.logger.LogWarning("Stopping {@ServiceName}", ServiceName);
        }

        try
        {
            // The base implementation cancels the token given to ExecuteAsync and waits for it to
            // finish or for this token to be cancelled.
            await base.StopAsync(ungracefulShutdownToken);
            if (this.logger.IsEnabled(LogLevel.Warning))
            {
                this.logger.LogWarning("Stopped {@ServiceName}", ServiceName);
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(ex, "Stopping {@ServiceName} failed", ServiceName);
            }

            throw;
        }
    }

    private void Dispose(bool disposing)
    {
        if (!this.isDisposed)
        {
            // Set first so a repeated call does not dispose the subscription again.
            this.isDisposed = true;
            if (disposing)
            {
                this.subscription?.Dispose();
            }
        }

        base.Dispose();
    }

    private void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived)
    {
        // Policy is the raw JSON text; parsing and publishing run synchronously inside the
        // processor.
        this.deviceSettingsProcessor.Process(devicePolicyUpdateReceived.Policy);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // Attach and update both overwrite the mapping, so the latest event for a lens ID decides
        // which device ID its settings go to.
        this.deviceSettingsProcessor.AddOrUpdateDevice(deviceAttached.Properties.LensDeviceId, deviceAttached.Properties.DeviceId);
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        this.deviceSettingsProcessor.AddOrUpdateDevice(deviceUpdated.Properties.LensDeviceId, deviceUpdated.Properties.DeviceId);
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        // Each enumerated device is registered the same way as a single attach; an empty
        // enumeration changes nothing, and no entries are ever removed.
        foreach (Utilities.DeviceData deviceData in devicesEnumerated.DevicesProperties)
        {
            this.deviceSettingsProcessor.AddOrUpdateDevice(deviceData.LensDeviceId, deviceData.DeviceId);
        }
    }
}
