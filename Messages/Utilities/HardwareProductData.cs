namespace LensControlService.Utilities;

/// <summary>
/// What the product catalog says of a device's hardware product.
/// </summary>
public record HardwareProductData
{
    public string ProductName { get; init; } = string.Empty;
    public string QuickStartUrl { get; init; } = string.Empty;
    public string UserGuideUrl { get; init; } = string.Empty;
    public ProductImages ProductImages { get; init; } = new();
    public HardwareModel HardwareModel { get; init; } = new();
    public SupportData SupportData { get; init; } = new();
}

public record HardwareModel
{
    public DateTime? LaunchDate { get; init; }
    public DateTime? EndOfLifeDate { get; init; }
    public List<SupportedByClient>? SupportedByClients { get; init; }
}

/// <summary>
/// A client program that supports the hardware from its Version on.
/// </summary>
public record SupportedByClient
{
    public string ProductId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
}

public record SupportData
{
    public string Version { get; init; } = string.Empty;
    public DeviceSupportState State { get; init; }
}

public enum DeviceSupportState
{
    Released,
    Prerelease,
    EndOfLife,
    ReleasedUpdateRequired
}

/// <summary>
/// The images of a product, as the catalog lists them.
/// </summary>
public record ProductImages
{
    public List<ProductImageEdge> Edges { get; init; } = [];
}

public record ProductImageEdge
{
    public ProductImageNode Node { get; init; } = new();
}

public record ProductImageNode
{
    public string Url { get; init; } = string.Empty;
    public List<ProductImageTag>? Tags { get; init; }
}

public record ProductImageTag
{
    public string Key { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}
