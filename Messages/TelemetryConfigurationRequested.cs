/*
 * Event whose two properties are both nullable, so either may be absent.
 */
using LensControlService.Events;

public record TelemetryConfigurationRequested : IEvent
{
    public bool? Enabled { get; init; }
    public string? ServerUrl { get; init; }
}
