/*
 * Serves product catalog data per LENS product id from an in-memory concurrent dictionary. The
 * dictionary is loaded once at construction from the object database and written back whole on
 * every save. GetDataAsync fetches from the GraphQL client when the id is missing, the stored data
 * is null, or its timestamp is absent or older than the configured lifetime in days. Each fetch is
 * stamped with UTC now and saved before use. The catalog response is then turned into hardware
 * product data together with the combined installer product version.
 */
using System.Collections.Concurrent;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices.Device;

/// <summary>
/// Provides product catalog data used to extend cached hardware attributes.
/// </summary>
public class HardwareProductDataProvider : IHardwareProductDataProvider
{
    /// <summary>
    /// Key under which the whole dictionary is read and saved in the object database, inside the
    /// service program data directory.
    /// </summary>
    private readonly string productCatalogDataKeyName = "HardwareProductData";

    private readonly IObjectDatabase database;

    private readonly ISystemDatabase systemDatabase;

    private readonly IGraphQlQuery graphQlQuery;

    private readonly string databaseKeyDirectory;

    private readonly double productCatalogDataCacheLifetimeInDays;

    private ConcurrentDictionary<string, ProductCatalogData> LensProductIdProductCatalogData { get; set; }

    /// <summary>
    /// Read on each access. A null version becomes an empty string before processing.
    /// </summary>
    private string LdCombinedInstallerProductVersion => systemDatabase.GetLDCombinedProductVersion() ?? string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="HardwareProductDataProvider"/> class.
    /// </summary>
    /// <param name="objectDatabase">Database wrapper used to persist LENS object data.</param>
    /// <param name="constantsOptions">Constants options from LENS runtime configuration.</param>
    /// <param name="lensOptions">LENS options from runtime configuration.</param>
    /// <param name="systemDatabase">Database wrapper used to persist LENS system data.</param>
    /// <param name="graphQlQuery">GraphQL query client used to retrieve product catalog data.</param>
    public HardwareProductDataProvider(
        IObjectDatabase objectDatabase,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<LensOptions> lensOptions,
        ISystemDatabase systemDatabase,
        IGraphQlQuery graphQlQuery)
    {
        this.database = objectDatabase;
        this.systemDatabase = systemDatabase;
        this.graphQlQuery = graphQlQuery;

        this.databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        this.productCatalogDataCacheLifetimeInDays = lensOptions.Value.ProductCatalogDataCacheLifetimeInDays;

        // If the read returns null, the cache starts empty.
        this.LensProductIdProductCatalogData = this.database.Read<ConcurrentDictionary<string, ProductCatalogData>>(
                                this.productCatalogDataKeyName,
                                this.databaseKeyDirectory) ??
                            new ConcurrentDictionary<string, ProductCatalogData>();
    }

    /// <inheritdoc />
    public async Task SaveDataAsync(string lensProductId, ProductCatalogData productCatalogData, CancellationToken cancellationToken)
    {
        // Updates memory first, then persists the entire dictionary under the single key, not just
        // this entry.
        this.LensProductIdProductCatalogData[lensProductId] = productCatalogData;

        await this.database.SaveAsync(
            this.LensProductIdProductCatalogData,
            this.productCatalogDataKeyName,
            cancellationToken,
            this.databaseKeyDirectory);
    }

    /// <inheritdoc />
    public async Task<HardwareProductData> GetDataAsync(string lensProductId, CancellationToken cancellationToken)
    {
        if (!this.LensProductIdProductCatalogData.TryGetValue(lensProductId, out var productCatalogData))
        {
            productCatalogData = await this.GetAndSaveDataAsync(lensProductId, cancellationToken);
        }

        // Expiry example: with a 7-day lifetime, data stamped 8 days ago gives a time already past
        // and is refetched. A lifetime of 0 makes every call refetch, because UpdatedAt plus 0
        // days is never after now.
        if (productCatalogData.Data == null ||
            !productCatalogData.UpdatedAt.HasValue ||
            productCatalogData.UpdatedAt.Value.AddDays(this.productCatalogDataCacheLifetimeInDays) <= DateTime.UtcNow)
        {
            productCatalogData = await this.GetAndSaveDataAsync(lensProductId, cancellationToken);
        }

        var result = HardwareProductDataProcessor.ProcessProductCatalogResponse(
                            productCatalogData.Data,
                            this.LdCombinedInstallerProductVersion);

        return result;
    }

    private async Task<ProductCatalogData> GetAndSaveDataAsync(string lensProductId, CancellationToken cancellationToken)
    {
        var catalogResponse = await this.graphQlQuery.GetDeviceCatalogDataAsync(lensProductId, cancellationToken);
        // UpdatedAt uses UTC to match the UTC comparison in GetDataAsync.
        var productCatalogData = new ProductCatalogData
        {
            Data = catalogResponse,
            UpdatedAt = DateTime.UtcNow,
        };

        await this.SaveDataAsync(lensProductId, productCatalogData, cancellationToken);

        return productCatalogData;
    }
}
