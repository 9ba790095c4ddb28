using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Applies the telemetry settings that policies request to the forwarder, and reports them to the
/// cloud as the device's entity properties while the service is registered with the cloud.
/// </summary>
public class TelemetryZooEntityUpdateService : EventHandlingBackgroundService
{
    public TelemetryZooEntityUpdateService(ILogger<TelemetryZooEntityUpdateService> logger, IBus bus,
        ITelemetryForwarder telemetryForwarder, ITelemetryConfigurationService telemetryConfigurationService, LensMessageSender lensMessageSender)
        : base(logger, nameof(TelemetryZooEntityUpdateService), bus)
    {
        // The configuration service sends through this sender, which runs while registered.
        subscription
        .RegisterBlocking<LensCloudRegistrationComplete>(_ => lensMessageSender.Start(gracefulShutdownToken))
        .RegisterBlocking<LensCloudRegistrationTerminated>(_ => lensMessageSender.Stop())
        .RegisterBlocking<TelemetryConfigurationRequested>(request => telemetryForwarder.Configure(request.Enabled, request.ServerUrl ?? string.Empty))
        .RegisterBlocking<TelemetryZooEntityUpdateRequested>(request =>
            telemetryConfigurationService.SendZooEntityUpdate(request.DeviceId, request.ReportsEnabled, request.ReportsServer));
    }
}
