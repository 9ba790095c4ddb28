namespace LensControlService.Utilities;

/// <summary>
/// A firmware release and the releases a device must step through to reach it.
/// </summary>
public class SteppedFirmwareInfo
{
    public string? Id { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? Url { get; set; }
    public string? Version { get; set; }
    public List<string>? SteppedVersionList { get; set; } = [];
}
