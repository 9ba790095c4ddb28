/*
 * Contract for forwarding Lens messages as telemetry, either awaited or started without a returned
 * task, and for setting whether forwarding is enabled and which server it uses.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.TelemetryForwarder;

public interface ITelemetryForwarder
{
    Task ForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default);
    void BeginForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default);
    void Configure(bool? enabled, string serverUrl);
}
