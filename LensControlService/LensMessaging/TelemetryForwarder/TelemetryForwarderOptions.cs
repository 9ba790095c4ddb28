namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// The "TelemetryForwarder" settings: a second endpoint that gets a copy of each message.
/// </summary>
public class TelemetryForwarderOptions
{
    public bool Enabled { get; set; }

    public string SecondaryEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Message types to forward; empty forwards all.
    /// </summary>
    public List<string>? MessageTypeFilters { get; set; }

    /// <summary>
    /// Minutes for which the endpoint chosen is kept.
    /// </summary>
    public double EnpointURLRefreashInterval { get; set; }
}

/// <summary>
/// The telemetry settings a policy gave, as saved.
/// </summary>
public record TelemetryForwarderConfiguration
{
    public static TelemetryForwarderConfiguration Default => new();

    public bool? ReportsEnabled { get; init; }

    public string? ReportsServer { get; init; }
}
