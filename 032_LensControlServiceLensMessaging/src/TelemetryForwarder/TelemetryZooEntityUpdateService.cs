using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Applies the telemetry settings that policies request to the forwarder, and reports them to the
/// cloud as the device's entity properties while the service is registered with the cloud.
/// </summary>
public class TelemetryZooEntityUpdateService : EventHandlingBackgroundService
{
    private static readonly string[] BooleanOptions = ["true", "false"];

    private readonly ITelemetryForwarder telemetryForwarder;
    private readonly LensMessageSender lensMessageSender;
    private CancellationTokenSource? registered;

    public TelemetryZooEntityUpdateService(ILogger<TelemetryZooEntityUpdateService> logger, IBus bus,
        ITelemetryForwarder telemetryForwarder, LensMessageSender lensMessageSender)
        : base(logger, nameof(TelemetryZooEntityUpdateService), bus)
    {
        this.telemetryForwarder = telemetryForwarder;
        this.lensMessageSender = lensMessageSender;
        subscription
        .RegisterBlocking<LensCloudRegistrationComplete>(_ => Start())
        .RegisterBlocking<LensCloudRegistrationTerminated>(_ => Stop())
        .RegisterBlocking<TelemetryConfigurationRequested>(request => telemetryForwarder.Configure(request.Enabled, request.ServerUrl ?? string.Empty))
        .RegisterBlocking<TelemetryZooEntityUpdateRequested>(request => lensMessageSender.SendZooEntityUpdateMessage(new DeviceZooEntityUpdateData
        {
            EntityId = request.DeviceId,
            Data = new Data { Com = new Com { Valnenex = new Valnenex { ManagementSchema = new ManagementSchema
            {
                ReportsEnabled = new BaseBoolProperty { Data = new PropertyData<bool?> { Value = request.ReportsEnabled, Mutable = true, Readable = true, Constraints = new ConstraintsData { Options = BooleanOptions } } },
                ReportsServer = new BaseStringProperty { Data = new PropertyData<string?> { Value = request.ReportsServer, Mutable = true, Readable = true } }
            } } } }
        }));
    }

    private void Start()
    {
        Stop();
        registered = new CancellationTokenSource();
        lensMessageSender.Start(registered.Token);
    }

    private void Stop()
    {
        lensMessageSender.Stop();
        registered?.Dispose();
        registered = null;
    }
}
