/*
 * Keeps an in-memory map from device id to product image entries and answers "Product Images"
 * setting requests from the event bus by publishing those entries as a JSON setting. At startup
 * the map is filled from the data store, keeping only devices whose image files all exist on disk;
 * then the reset event is set so that request handlers may proceed. Derived services fill the
 * device type cache and add entries. When a requested device has no entry, one is built from
 * default images using its cached type. Derived handlers reset the event so that requests wait
 * while they update the caches.
 */
namespace LensControlService.DeviceImages;
using System.Collections.Concurrent;
using System.Text.Json;
using Utilities.Wrappers;
using Events;
using Data;
using ValnenexDeviceApi;
using Utilities;
using Microsoft.Extensions.Logging;
using System.Threading;

/// <summary>
/// Base device image background service responsible for handling device images from downloaded files and default images.
/// </summary>
public abstract class BaseDeviceImageBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Guards the release of the reset event and data store so it happens only once.
    /// </summary>
    private bool isDisposed;

    protected readonly IDeviceProductImageDataIO DeviceProductImageDataIO;
    /// <summary>
    /// Keyed by device id; each value is the full list of entries sent for that device and is
    /// replaced whole, not merged.
    /// </summary>
    protected readonly ConcurrentDictionary<string, IEnumerable<ProductImageData>> DownloadedDeviceImages = new();
    /// <summary>
    /// Maps device id to type and is filled by derived handlers. SendDeviceProductImages reads it
    /// by indexer, so a device with neither an image entry nor a type here throws
    /// KeyNotFoundException.
    /// </summary>
    protected readonly ConcurrentDictionary<string, DeviceType> DeviceTypeCache = new();
    protected readonly IFileSystem FileSystem;
    /// <summary>
    /// Starts unset, so requests block until InitializeAsync has loaded the cache.
    /// </summary>
    protected readonly ManualResetEventSlim ExecutionHandlerResetEvent = new(false);

    protected BaseDeviceImageBackgroundService(
        IDeviceProductImageDataIO deviceProductImageDataIO,
        IFileSystem fileSystem,
        ILogger logger,
        string name,
        IBus eventBus,
        TimeSpan? taskCompletionTimeout = null)
        : base(logger, name, eventBus, taskCompletionTimeout)
    {
        this.DeviceProductImageDataIO = deviceProductImageDataIO ?? throw new ArgumentNullException(nameof(deviceProductImageDataIO));
        this.FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        // Registered here so that every derived service answers image requests.
        subscription.RegisterNonBlocking<DeviceSettingValueRequested>(this.HandleGetDeviceImage);
    }

    protected override void Dispose(bool disposing)
    {
        if (!this.isDisposed)
        {
            this.isDisposed = true;

            if (disposing)
            {
                this.ExecutionHandlerResetEvent?.Dispose();
                this.DeviceProductImageDataIO?.Dispose();
            }
        }

        // The base dispose runs on every call, including repeated ones.
        base.Dispose(disposing);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        await this.LoadDeviceImageCache();

        // we allow setting context right away since dictionary is in memory cache (the eventual handlers can return default image if the device is not in cache)
        ExecutionHandlerResetEvent.Set();
        await base.InitializeAsync(gracefulShutdownToken);
    }

    protected Task HandleGetDeviceImage(DeviceSettingValueRequested getDeviceImageRequest)
    {
        if (!getDeviceImageRequest.SettingName.Equals("Product Images"))
        {
            return Task.CompletedTask;
        }

        // Waits until the cache is loaded and no derived handler is mid-update; throws
        // OperationCanceledException if shutdown is requested while waiting.
        this.ExecutionHandlerResetEvent.Wait(gracefulShutdownToken);

        this.SendDeviceProductImages(getDeviceImageRequest.DeviceId);

        return Task.CompletedTask;
    }

    protected virtual async Task LoadDeviceImageCache()
    {
        var loadedDeviceImages = await this.LoadExistingProductImageData();

        // Entries with the same key are overwritten, and entries already cached for other devices
        // are kept.
        foreach (var kvp in loadedDeviceImages)
        {
            this.DownloadedDeviceImages[kvp.Key] = kvp.Value;
        }

        if (loadedDeviceImages.Count > 0 && this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("Images are loaded and stored in cache");
        }
    }

    protected async Task<List<KeyValuePair<string, IEnumerable<ProductImageData>>>> LoadExistingProductImageData()
    {
        // A device is dropped if any of its image files is missing; a device with an empty list is
        // kept, because All returns true on an empty sequence.
        return (await this.DeviceProductImageDataIO.LoadDataAsync(gracefulShutdownToken))
                .Where(kvp => kvp.Value.All(v => this.FileExists(v.Url)))
                .ToList();
    }

    protected bool FileExists(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var file = url.Replace(@"media:///", string.Empty).Replace("/", Path.DirectorySeparatorChar.ToString());

        return !string.IsNullOrWhiteSpace(file) && FileSystem.FileExists(file);
    }

    protected void UpdateCacheForDevice(string deviceId, DeviceType deviceType)
    {
        // An entry counts as valid only if all its files exist, so default entries are rebuilt on
        // each call unless "assets/no-device-image.svg" exists on disk.
        if (this.IsDeviceImageCacheValid(deviceId))
        {
            return;
        }

        var defaultImageUrl = "assets/no-device-image.svg";
        // SPOKES devices get three default entries (LEFT, RIGHT, PAIR); every other type gets one
        // HIGHEST_PRIORITY entry.
        if (deviceType == DeviceType.SPOKES)
        {
            var images = new List<ProductImageData>
            {
                new() { Key = "LEFT", Url = defaultImageUrl },
                new() { Key = "RIGHT", Url = defaultImageUrl },
                new() { Key = "PAIR", Url = defaultImageUrl }
            };
            this.DownloadedDeviceImages[deviceId] = images;
        }
        else
        {
            var images = new List<ProductImageData>
            {
                new() { Key = "HIGHEST_PRIORITY", Url = defaultImageUrl }
            };
            this.DownloadedDeviceImages[deviceId] = images;
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("[{DeviceId}] Device image cache was updated with default image", deviceId);
        }
    }

    protected bool IsDeviceImageCacheValid(string deviceId)
    {
        return this.DownloadedDeviceImages.TryGetValue(deviceId, out var images) && images.All(image => this.FileExists(image.Url));
    }

    protected void SendDeviceProductImages(string deviceId)
    {
        // Defaults are built only when the device has no entry at all; an existing entry whose
        // files are missing is still sent as it is.
        if (this.DownloadedDeviceImages.IsEmpty || !this.DownloadedDeviceImages.ContainsKey(deviceId))
        {
            this.UpdateCacheForDevice(deviceId, this.DeviceTypeCache[deviceId]);
        }

        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("[{DeviceId}] Get device image {SettingName}", deviceId, "Product Images");
        }

        var productImagesSetting = this.GetProductImageSetting(deviceId);
        // Nothing is published when the entry is missing, null or empty, because the setting value
        // is then an empty string.
        if (productImagesSetting.Value == null || string.IsNullOrWhiteSpace(productImagesSetting.Value.ToString()))
        {
            return;
        }

        subscription.Publish(new DeviceSettingValueRead
        {
            DeviceId = deviceId,
            Setting = productImagesSetting
        });
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            this.logger.LogDebug("[{DeviceId}] Read {SettingName} setting value of \"{Value}\"", deviceId, "Product Images", productImagesSetting);
        }
    }

    private Setting GetProductImageSetting(string deviceId)
    {
        // A null or empty list is treated the same as a missing entry.
        if (!this.DownloadedDeviceImages.TryGetValue(deviceId, out var images) || images == null || !images.Any())
        {
            return new Setting
            {
                Name = "Product Images",
                Value = string.Empty
            };
        }

        return new Setting
        {
            Name = "Product Images",
            Value = GetImagesJson(images)
        };
    }

    /// <summary>
    /// Uses the default serializer options; a null list gives an empty string, though the caller
    /// here passes only non-empty lists.
    /// </summary>
    private static string GetImagesJson(IEnumerable<ProductImageData>? images)
    {
        return images != null
            ? JsonSerializer.Serialize(images)
            : string.Empty;
    }
}
