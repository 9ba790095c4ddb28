using System.Collections.Concurrent;
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <summary>
/// Reads the local catalog's firmware entries, keyed by product id.
/// </summary>
public interface ILocalProductCatalogReader
{
    ConcurrentDictionary<string, LocalProductCatalogEntry> ReadAllFirmwareAvailable();
}

/// <summary>
/// A product folder's rules.json: the firmware's version (or, without one, its set id) and its
/// components.
/// </summary>
public class RulesJson
{
    public string? Version { get; set; }
    public string? SetId { get; set; }
    public string VersionOrSetId => string.IsNullOrEmpty(Version) ? SetId ?? string.Empty : Version;
    public List<Component> Components { get; set; } = [];
}
