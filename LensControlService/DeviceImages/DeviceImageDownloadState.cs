/*
 * Immutable queue item for one device's image download: identity, colour and ear cushion used to
 * pick images, a retry counter, and the resolved image list.
 */
using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

namespace LensControlService.DeviceImages;

public record DeviceImageDownloadState
{
    public required string DeviceId { get; init; }

    public required string Pid { get; init; }

    public string? ColorCode { get; init; }

    public EarCushionType? EarCushionType { get; init; }

    public int RetryCount { get; init; }

    public ProductImages? ProductImages { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, and the downloader treats an empty list as not yet
    /// resolved.
    /// </summary>
    public IEnumerable<ProductImageData>? ProductImageData { get; init; } = [];
}
