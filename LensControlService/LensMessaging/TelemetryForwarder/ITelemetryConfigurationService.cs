/*
 * Contract for loading saved telemetry settings, applying settings from a device policy update,
 * sending per-device report state, and reading the current enabled flag and server.
 */
using LensControlService.Events;

namespace LensControlService.LensMessaging.TelemetryForwarder;

public interface ITelemetryConfigurationService
{
    void InitializeFromSavedConfiguration();
    void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy);
    void SendZooEntityUpdate(string deviceId, bool? reportsEnabled, string? reportsServer);
    bool GetCurrentTelemetryEnabled();
    string GetCurrentTelemetryServer();
}
