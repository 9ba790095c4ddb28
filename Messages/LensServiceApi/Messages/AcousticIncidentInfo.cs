namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// One acoustic incident: a limiter acted on the audio sent to the user's ears.
/// </summary>
public record AcousticIncidentInfo
{
    /// <summary>
    /// The device's bus path.
    /// </summary>
    public string DevicePath { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public string EventTime { get; init; } = string.Empty;
    /// <summary>
    /// Bit mask of the limiters that acted.
    /// </summary>
    public int ActiveLimiters { get; init; }
    public int Duration { get; init; }
    public int DurationThreshold { get; init; }
    /// <summary>
    /// Levels in dB.
    /// </summary>
    public float GainThreshold { get; init; }
    public float PreLimiterSplEstimate { get; init; }
    public float PostLimiterSplEstimate { get; init; }
}
