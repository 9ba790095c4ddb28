/*
 * Shapes for a catalog answer about one hardware product; both response classes wrap the same
 * CatalogHardwareProduct type, and every member of that product may be null.
 */
using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The catalog's data of a hardware product: its name, links, images and model.
/// </summary>
public class ProductCatalogResponse
{
    /// <summary>
    /// Starts as an empty product, so HardwareProduct needs no null check unless the data
    /// explicitly sets it to null.
    /// </summary>
    public CatalogHardwareProduct HardwareProduct { get; set; } = new();
}

public class CatalogHardwareProduct
{
    public string? Name { get; set; }
    public CatalogHardwareProductMetadata? Metadata { get; set; }
    public ProductImages? ProductImages { get; set; }
    public HardwareModel? HardwareModel { get; set; }
}

public class CatalogHardwareProductMetadata
{
    public string? QuickStartUrl { get; set; }
    public string? UserGuideUrl { get; set; }
}

public class ProductImagesCatalogResponse
{
    public CatalogHardwareProduct HardwareProduct { get; set; } = new();
}
