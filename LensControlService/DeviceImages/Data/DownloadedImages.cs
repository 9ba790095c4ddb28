using LensControlService.Events;

namespace LensControlService.DeviceImages.Data;

/// <summary>
/// The pictures downloaded for a device, as local media urls; empty when the download failed.
/// </summary>
public record DownloadedImages : IEvent
{
    public required string DeviceId { get; init; }

    public IEnumerable<ProductImageData> ProductImageData { get; init; } = [];

    public bool Success { get; init; }
}
