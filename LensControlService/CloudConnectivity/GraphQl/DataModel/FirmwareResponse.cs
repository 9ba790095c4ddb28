/*
 * Binds the firmware catalog's answers into typed objects. An answer holds a hardware product's
 * available software and its paged releases, a stepped upgrade path, or a version matched to a
 * device's components. Each build carries a version, an archive URL and rules, whose document
 * lists the versions of the build's components. Nullable members stay null when an answer leaves
 * them out, so readers check each level.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The catalog's answer to the firmware queries: a hardware product's software and its releases.
/// </summary>
public class FirmwareResponse
{
    public HardwareProductSoftware? HardwareProduct { get; set; }
    /// <summary>
    /// Filled by the stepped query in place of HardwareProduct. SteppedUpgradeVersionList holds the
    /// versions of the stepped upgrade and is empty when the answer gives none.
    /// </summary>
    public SteppedProductSoftware? GetSteppedProductSoftwareByDeviceId { get; set; }
}

public class MatchedFirmwareResponse
{
    /// <summary>
    /// Bound from the answer's getSyraRixMatchedVersion field. It is null when the answer carries
    /// no such field.
    /// </summary>
    [JsonPropertyName("getSyraRixMatchedVersion")]
    public string? MatchedVersion { get; set; }
    public HardwareProductSoftware? HardwareProduct { get; set; }
}

public class HardwareProductSoftware
{
    public AvailableProductSoftware? AvailableProductSoftware { get; set; }
    public SoftwareReleases? SoftwareReleases { get; set; }
}

public class AvailableProductSoftware
{
    public string Id { get; set; } = string.Empty;
    public string? Version { get; set; }
    public ProductBuild? ProductBuild { get; set; }
}

public class SteppedProductSoftware
{
    public ProductSoftware? ProductSoftware { get; set; }
    public List<string> SteppedUpgradeVersionList { get; set; } = [];
}

public class ProductSoftware
{
    public string Id { get; set; } = string.Empty;
    public ProductBuild? ProductBuild { get; set; }
}

public class SoftwareReleases
{
    /// <summary>
    /// Cursor paging for the releases in Edges: HasNextPage says whether more releases follow, and
    /// EndCursor marks where this page ends.
    /// </summary>
    public PageInfo? PageInfo { get; set; }
    public List<Edge> Edges { get; set; } = [];
}

public class PageInfo
{
    public string? EndCursor { get; set; }
    public bool HasNextPage { get; set; }
}

public class Edge
{
    public Node Node { get; set; } = new();
}

public class Node
{
    public string Id { get; set; } = string.Empty;
    public string? Version { get; set; }
    public ProductBuild? ProductBuild { get; set; }
}

public class ProductBuild
{
    public string? Version { get; set; }
    public string? ArchiveUrl { get; set; }
    public Rules? Rules { get; set; }
}

public class Rules
{
    public Document? Document { get; set; }
    public string? ReleaseNotes { get; set; }
}

/// <summary>
/// The rules document of a firmware build: the versions of its components.
/// </summary>
public class Document
{
    public List<Component> Components { get; set; } = [];
}

public class Component
{
    public string Type { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike Type and Version, so a component sent without a language id binds as null
    /// instead of an empty string.
    /// </summary>
    public string? LanguageId { get; set; }
}

/// <summary>
/// A component version of a device, sent with the matched firmware query.
/// </summary>
public class DeviceComponentInput
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
