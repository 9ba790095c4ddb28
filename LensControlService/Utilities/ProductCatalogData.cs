using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.Utilities;

/// <summary>
/// A product's catalog data as last fetched, kept with the time it was fetched.
/// </summary>
public class ProductCatalogData
{
    public ProductCatalogResponse? Data { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public static class HardwareProductDataProcessor
{
    /// <summary>
    /// Turns the catalog's answer into the product data of a device; null when the catalog has no
    /// product of that id.
    /// </summary>
    public static HardwareProductData? ProcessProductCatalogResponse(ProductCatalogResponse? response, string lensDesktopProductVersion)
    {
        var product = response?.HardwareProduct;
        if (product?.Name == null)
        {
            return null;
        }

        var hardwareModel = product.HardwareModel ?? new HardwareModel();
        return new HardwareProductData
        {
            ProductName = product.Name,
            QuickStartUrl = product.Metadata?.QuickStartUrl ?? string.Empty,
            UserGuideUrl = product.Metadata?.UserGuideUrl ?? string.Empty,
            ProductImages = product.ProductImages ?? new ProductImages(),
            HardwareModel = hardwareModel,
            SupportData = SupportDeviceDataProcessor.Process(hardwareModel, lensDesktopProductVersion)
        };
    }
}
