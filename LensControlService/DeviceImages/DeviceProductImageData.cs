/*
 * A container for the map of product image lists, which starts empty rather than null.
 */
using LensControlService.Utilities;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LensControlService.DeviceImages;

public class DeviceProductImageData
{
    public IDictionary<string, IEnumerable<ProductImageData>> ProductImageData { get; set; }
      = new Dictionary<string, IEnumerable<ProductImageData>>();
}
