namespace LensControlService.Utilities;

/// <summary>
/// One firmware release of a product, as the catalog lists it.
/// </summary>
public class FirmwareInfo
{
    public string? Id { get; set; }
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? ReleaseNotes { get; set; }
}
