using System.Collections.Generic;

namespace LensControlService.DeviceImages;

/// <summary>
/// Read and write DeviceProductImageData
/// </summary>
public interface IDeviceProductImageDataIO
{
    /// <summary>
    /// Save the Device Product Image Data
    /// </summary>
    /// <param name="deviceProductImageData"></param>
    void SaveData(IDictionary<string, IEnumerable<ProductImageData>> deviceProductImageData);

    /// <summary>
    /// Load the Device Product Image Data
    /// </summary>
    IDictionary<string, IEnumerable<ProductImageData>> LoadData();
}
