/*
 * Call time for one application: a total in seconds and a list of per-day entries, each holding
 * that day's seconds and its DateTime.
 */
using System.Collections.Immutable;

namespace LensControlService.Events.Data;

public record CallDurationForApp
{
    public string AppName { get; init; } = string.Empty;
    public IImmutableList<CallDurationOnDay> TimeSeries { get; init; } = ImmutableList<CallDurationOnDay>.Empty;
    public long TotalSeconds { get; init; }
}

public record CallDurationOnDay
{
    public long TotalSeconds { get; init; }
    public DateTime DateTime { get; init; }
}
