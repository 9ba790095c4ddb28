/*
 * Handles images delivered by the downloader. Each successful DownloadedImages event replaces the
 * device's cached entries and publishes them right away, while failed downloads are ignored.
 * DeviceAttached only records the device type, which SendDeviceProductImages needs in order to
 * build default entries when a request arrives for a device with no downloaded images yet.
 */
namespace LensControlService.DeviceImages;
using Utilities.Wrappers;
using Events;
using Data;
using Microsoft.Extensions.Logging;

/// <summary>
/// Device image background service responsible for handling downloaded device images.
/// </summary>
public class DeviceImageBackgroundService : BaseDeviceImageBackgroundService
{
    private const string DeviceImageBackgroundServiceName = nameof(DeviceImageBackgroundService);

    public DeviceImageBackgroundService(ILogger<DeviceImageBackgroundService> logger, IBus eventBus,
        IDeviceProductImageDataIO deviceProductImageDataIO, IFileSystem fileSystem,
        TimeSpan? taskCompletionTimeout = null) :
        base(deviceProductImageDataIO, fileSystem, logger, DeviceImageBackgroundServiceName, eventBus, taskCompletionTimeout)
    {
        subscription.RegisterNonBlocking<DownloadedImages>(this.HandleDownloadImages);
        subscription.RegisterNonBlocking<DeviceAttached>(this.HandleDeviceAttached);
    }

    private Task HandleDownloadImages(DownloadedImages images)
    {
        // A failed download leaves any earlier entry for the device untouched.
        if (!images.Success)
        {
            return Task.CompletedTask;
        }

        // Replaces the whole list without checking that its files exist on disk.
        this.DownloadedDeviceImages[images.DeviceId] = images.ProductImageData;
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("[{DeviceId}] DownloadedDeviceImages cache was updated", images.DeviceId);
        }

        // Publishes at once, so listeners get the new images without asking again; this path does
        // not wait on the reset event.
        this.SendDeviceProductImages(images.DeviceId);
        return Task.CompletedTask;
    }

    private Task HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // Requests that arrive while the type is being stored wait until Set, so they can find the
        // type when they build defaults.
        this.ExecutionHandlerResetEvent.Reset();
        this.DeviceTypeCache[deviceAttached.Properties.DeviceId] = deviceAttached.Properties.DeviceType;

        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("[{DeviceId}] DeviceTypeCache was updated", deviceAttached.Properties.DeviceId);
        }

        this.ExecutionHandlerResetEvent.Set();

        return Task.CompletedTask;
    }
}
