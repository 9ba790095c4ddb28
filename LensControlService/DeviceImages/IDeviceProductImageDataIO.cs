using System.Collections.Generic;

namespace LensControlService.DeviceImages;

/// <summary>
/// Read and write DeviceProductImageData
/// </summary>
public interface IDeviceProductImageDataIO : IDisposable
{
    /// <summary>
    /// Save the Device Product Image Data
    /// </summary>
    /// <param name="deviceProductImageData"></param>
    Task SaveDataAsync(IDictionary<string, IEnumerable<ProductImageData>> deviceProductImageData, CancellationToken cancellationToken);

    /// <summary>
    /// Load the Device Product Image Data
    /// </summary>
    Task<IDictionary<string, IEnumerable<ProductImageData>>> LoadDataAsync(CancellationToken cancellationToken);
}
