namespace LensControlService.Utilities;

/// <summary>
/// How often an update may still be postponed, and the target a policy set for it.
/// AllowedNumberOfPostpones -1 means unlimited.
/// </summary>
public class PostponeUpdateData
{
    public int NumberOfPostpones { get; set; }
    public int AllowedNumberOfPostpones { get; set; } = PostponeDefaults.AllowUpdatePostponeTimes;
    public DateTime? DateWhenPostponeFinishes { get; set; }
    public bool? UseLatest { get; set; }
    public string Version { get; set; } = string.Empty;
    public string ArchiveUrl { get; set; } = string.Empty;
    public string ReleaseNotesUrl { get; set; } = string.Empty;
    public bool SilentUpdateProcessed { get; set; }

    /// <summary>
    /// True when a new policy targets another release, so the postpones start again.
    /// </summary>
    public bool ShouldClearNumberOfPostpones(bool? useLatest, string version)
        => UseLatest != useLatest || (useLatest != true && Version != version);
}

/// <summary>
/// The postpones allowed while no policy says otherwise.
/// </summary>
public static class PostponeDefaults
{
    public static readonly int AllowUpdatePostponeTimes = GlobalConstants.AllowFirmwareUpdatePostponeTimesValue;
    public static readonly int AllowPostponeTimesForApplication = GlobalConstants.AllowFirmwareUpdatePostponeTimesValue;
}

/// <summary>
/// The firmware a policy asks a device to get. IsExplicitVersion is "true" when the version is a
/// fixed target.
/// </summary>
public class FirmwareUpdateRequestedData
{
    public string Version { get; set; } = string.Empty;
    public string ArchiveUrl { get; set; } = string.Empty;
    public List<string>? SteppedVersionsList { get; set; }
    public string? IsExplicitVersion { get; set; }
}
