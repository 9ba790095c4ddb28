using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary>
/// Manages access to product catalog data used to extend cached hardware attributes.
/// </summary>
public interface IHardwareProductDataProvider
{
    /// <summary>
    /// Saves product catalog data for the given LENS product id.
    /// </summary>
    /// <param name="lensProductId">LENS product id.</param>
    /// <param name="productCatalogData">Product catalog data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Awaitable task.</returns>
    Task SaveDataAsync(string lensProductId, ProductCatalogData productCatalogData, CancellationToken cancellationToken);

    /// <summary>
    /// Gets prepared hardware product data for the given LENS product id.
    /// </summary>
    /// <param name="lensProductId">LENS product id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Prepared hardware product data. Attributes are empty when resolving data fails.</returns>
    Task<HardwareProductData> GetDataAsync(string lensProductId, CancellationToken cancellationToken);
}
