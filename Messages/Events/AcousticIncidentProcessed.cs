/*
 * Init-only record for one processed acoustic incident: limiter state, thresholds, audio levels
 * before and after limiting, and call details.
 */
namespace LensControlService.Events;

public record AcousticIncidentProcessed
{
    /// <summary>
    /// LimiterBitMask and ActiveLimiters are set independently, and nothing here derives one from
    /// the other.
    /// </summary>
    public int LimiterBitMask { get; init; }
    public IEnumerable<string> ActiveLimiters { get; init; } = new List<string>();
    public int IncidentDuration { get; init; }
    public float GainThreshold { get; init; }
    public int DurationThreshold { get; init; }
    public float AudioLevelBeforeLimiting { get; init; }
    public float AudioLevelAfterLimiting { get; init; }
    public string IncidentTime { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
}
