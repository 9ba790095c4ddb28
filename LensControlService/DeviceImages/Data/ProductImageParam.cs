using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.DeviceImages.Data;

/// <summary>
/// What the pictures of a device are chosen by.
/// </summary>
public record ProductImageParam
{
    public ProductImages? ProductImages { get; init; }

    public Color? ColorCode { get; init; }

    public EarCushionType? EarCushionType { get; init; }
}
