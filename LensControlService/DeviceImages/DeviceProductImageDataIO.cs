/*
 * Stores and reloads the map of product image lists through the object database, under a fixed key
 * inside the directory taken from configuration. Save and load use the same key and directory, so
 * a load looks where a save wrote. If the read yields null, an empty concurrent dictionary is
 * returned instead.
 */
using System.Collections.Generic;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace LensControlService.DeviceImages;

/// <summary>
/// Helper class to read/save the device product image data to/from the database
/// </summary>
public class DeviceProductImageDataIO : IDeviceProductImageDataIO
{
    private readonly IObjectDatabase database;
    private readonly string databaseKeyDirectory;
    /// <summary>
    /// Fixed record name shared by save and load; changing it would leave data already saved
    /// unreachable.
    /// </summary>
    private readonly string deviceProductImages = "DeviceProductImages";

    public DeviceProductImageDataIO(IObjectDatabase database,
                                    IOptions<ConstantsOptions> constantsOptions)
    {
        this.database = database;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
    }

    public Task SaveDataAsync(IDictionary<string, IEnumerable<ProductImageData>> deviceProductImageData, CancellationToken cancellationToken)
    {
        return database.SaveAsync(deviceProductImageData, deviceProductImages, cancellationToken, databaseKeyDirectory);
    }

    public async Task<IDictionary<string, IEnumerable<ProductImageData>>> LoadDataAsync(CancellationToken cancellationToken)
    {
        // The map is read back as a concurrent dictionary but handed to callers as the interface
        // type.
        return await database
            .ReadAsync<ConcurrentDictionary<string, IEnumerable<ProductImageData>>>(deviceProductImages, cancellationToken, databaseKeyDirectory) ??
               new ConcurrentDictionary<string, IEnumerable<ProductImageData>>();
    }

    // Holds nothing of its own to release; the database is the container's.
    public void Dispose()
    {
    }
}
