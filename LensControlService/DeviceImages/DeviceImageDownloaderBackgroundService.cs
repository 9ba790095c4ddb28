/*
 * Keeps product images for attached devices cached on local disk. Device enumeration, attach and
 * update events, plus reads of the ear cushion setting, push DeviceImageDownloadState items into a
 * blocking queue. A single long-running consumer takes each item and works out which images it
 * needs, either from catalog data carried with the device or from a GraphQL query by Pid. It then
 * downloads any missing files into the images folder and rewrites their URLs into a local media
 * form. Results are kept per device, persisted after each success, reloaded at start-up, and
 * announced with a DownloadedImages event. Failed items are re-queued after a delay until the
 * retry limit is reached.
 */
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.DeviceImages.Data;
using LensControlService.DeviceImages.Helpers;
using LensControlService.Devices;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;

namespace LensControlService.DeviceImages;

public class DeviceImageDownloaderBackgroundService : EventHandlingBackgroundService
{
    private bool isDisposed;
    private readonly IGraphQlQuery graphQlProductImagesQuery;
    private readonly IDeviceProductImageDataIO deviceProductImageDataIO;
    /// <summary>
    /// Work queue filled by the event handlers and retry tasks and drained by the single consumer
    /// loop.
    /// </summary>
    private readonly BlockingCollection<DeviceImageDownloadState> imagesDownloads = new();
    /// <summary>
    /// Device id to the images last downloaded for it, in local media URL form; restored at
    /// start-up and written to storage in full after each success.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEnumerable<ProductImageData>> deviceImageDownloaded = new();
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IFileSystem fileSystem;
    private readonly IDevicesRepository devicesRepository;
    private readonly string productImagesPath;
    private Task? downloadDeviceImageTask;
    private readonly int maxRetryDownloadImageCount = 2;
    private readonly double retryDownloadImageDelayInMinutes = 1;

    public DeviceImageDownloaderBackgroundService(
        ILogger<DeviceImageDownloaderBackgroundService> logger,
        IBus eventBus,
        IGraphQlQuery graphQlProductImageQuery,
        IWebFileDownloader webFileDownloader,
        IFileSystem fileSystem,
        IDevicesRepository devicesRepository,
        IDeviceProductImageDataIO deviceProductImageDataIO,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<ImageDownloaderOptions> imageDownloaderOptions,
        TimeSpan? taskCompletionTimeout = null)
        : base(logger, nameof(DeviceImageDownloaderBackgroundService), eventBus, taskCompletionTimeout)
    {
        graphQlProductImagesQuery = graphQlProductImageQuery;
        this.webFileDownloader = webFileDownloader;
        this.fileSystem = fileSystem;
        this.deviceProductImageDataIO = deviceProductImageDataIO;
        this.devicesRepository = devicesRepository;

        // A configured limit of zero or below falls back to 3; with 3, an item is tried four times
        // (RetryCount 0, 1, 2, 3) before the failure event is published.
        maxRetryDownloadImageCount = imageDownloaderOptions.Value.MaxRetryDownloadImageCount > 0
            ? imageDownloaderOptions.Value.MaxRetryDownloadImageCount
            : 3;

        // Same fallback for the wait between a failure and its re-queue: zero or below means 1
        // minute.
        retryDownloadImageDelayInMinutes = imageDownloaderOptions.Value.RetryDownloadImageDelayInMinutes > 0
            ? imageDownloaderOptions.Value.RetryDownloadImageDelayInMinutes
            : 1;

        productImagesPath = Path.Combine(constantsOptions.Value.ProgramDataPath, DeviceImageBackgroundServiceConst.PRODUCT_IMAGES_FOLDER);

        // Lifecycle events enqueue directly after the cached-files check; setting reads first pass
        // the ear cushion filter in HandleGetDeviceImage.
        subscription.RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);
        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        subscription.RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated);
        subscription.RegisterNonBlocking<DeviceSettingValueRead>(HandleGetDeviceImage);
    }
    
    protected override void Dispose(bool disposing)
    {
        // Repeated Dispose calls stop here, so the queue is released and the base disposed only
        // once.
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;

        if (disposing)
        {
            imagesDownloads.Dispose();
            downloadDeviceImageTask?.Wait();
        }

        base.Dispose(disposing);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // The consumer starts before the folder check and before persisted data loads; StartNew
        // with an async lambda yields a task wrapping the inner task, and LongRunning asks for a
        // dedicated thread.
        downloadDeviceImageTask = Task.Factory.StartNew(async () => await DownloadDeviceImagesProcessAsync(), TaskCreationOptions.LongRunning);

        // Downloads are written into this folder, so it has to exist first.
        if (!fileSystem.DirectoryExists(productImagesPath))
        {
            fileSystem.CreateDirectory(productImagesPath);
        }

        var deviceProductImageDownloaded = await deviceProductImageDataIO.LoadDataAsync(gracefulShutdownToken);

        foreach (var productImageDownloaded in deviceProductImageDownloaded)
        {
            // Only devices with at least one stored image are restored, so a null or empty entry
            // leaves the device eligible for download.
            if (productImageDownloaded.Value != null && productImageDownloaded.Value.Any())
            {
                deviceImageDownloaded[productImageDownloaded.Key] = productImageDownloaded.Value;
            }
        }
    }

    private void HandleDevicesEnumerated(DevicesEnumerated device)
    {
        foreach (var deviceData in device.DevicesProperties)
        {
            QueueDeviceImagesToDownload(deviceData);
        }
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        QueueDeviceImagesToDownload(deviceAttached.Properties);
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        QueueDeviceImagesToDownload(deviceUpdated.Properties);
    }

    private Task HandleGetDeviceImage(DeviceSettingValueRead read)
    {
        // Only the setting named exactly "Ear Cushion Type" (ordinal, case-sensitive) matters,
        // since the cushion type helps choose which tagged images apply.
        if (!IsEarCushionSetting(read.Setting.Name))
        {
            return Task.CompletedTask;
        }

        if (read.Setting.ValueEnum != null)
        {
            UpdateDeviceProperties(read);
        }

        return Task.CompletedTask;
    }

    private void QueueDeviceImagesToDownload(DeviceData deviceData)
    {
        // Skips devices whose recorded files are all still on disk.
        if (!ShouldDownloadDeviceImage(deviceData))
        {
            return;
        }

        try
        {
            // RetryCount starts at 0 and ProductImageData at its empty default, so the consumer
            // resolves the images afresh.
            var imageDownloaderItem = new DeviceImageDownloadState
            {
                DeviceId = deviceData.DeviceId,
                Pid = deviceData.Pid,
                ProductImages = deviceData.ProductImages,
                ColorCode = deviceData.ColorCode,
                EarCushionType = deviceData.EarCushionType
            };

            // Add throws once the collection is disposed; the catch keeps an event handler from
            // failing on that.
            imagesDownloads.Add(imageDownloaderItem);

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{DeviceId}] Added to download images queue", deviceData.DeviceId);
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "Failed to queue device images for device {DeviceId}", deviceData.DeviceId);
            }
        }
    }

    private async Task DownloadDeviceImagesProcessAsync()
    {
        // Blocks until an item arrives and removes each item it yields; the shutdown token makes
        // the wait end with OperationCanceledException.
        var downloads = imagesDownloads.GetConsumingEnumerable(gracefulShutdownToken);

        while (!gracefulShutdownToken.IsCancellationRequested)
        {
            try
            {
                foreach (var download in downloads)
                {
                    gracefulShutdownToken.ThrowIfCancellationRequested();
                    
                    // The working copy picks up the resolved image list, so a retry carries it,
                    // while the cancellation log uses the item as dequeued.
                    var currentDownload = download;

                    try
                    {
                        currentDownload = await GetDeviceImagesToDownloadAsync(currentDownload);

                        var downloadedImages = await DownloadImagesAndGetImagesDataAsync(currentDownload.ProductImageData!);

                        // An empty result, such as when no image matched or every URL was blank,
                        // counts as a failure; the empty list fails the reuse check, so a retry
                        // resolves the images again.
                        if (downloadedImages == null || !downloadedImages.Any())
                        {
                            TrySchedulingForRetry(currentDownload);
                            continue;
                        }


                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("[{DeviceId}] Downloaded images: \"{Images}\"",
                                currentDownload.DeviceId,
                                JsonSerializer.Serialize(downloadedImages)
                            );
                        }
 
                        // Replaces this device's entry and persists the whole dictionary.
                        deviceImageDownloaded[currentDownload.DeviceId] = downloadedImages!;
                        await deviceProductImageDataIO.SaveDataAsync(deviceImageDownloaded, gracefulShutdownToken);

                        subscription.Publish(new DownloadedImages
                        {
                            DeviceId = currentDownload.DeviceId,
                            ProductImageData = downloadedImages,
                            Success = true
                        });
                    }
                    catch (OperationCanceledException e)
                    {
                        // The break leaves the foreach; if shutdown was requested, the while
                        // condition ends the loop, otherwise enumeration resumes with the next
                        // queued item.
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(e, "Failed to download images for device {DeviceId}:{Pid}", download.DeviceId, download.Pid);
                        }
                        break;
                    }
                    catch (Exception e)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            // The attempt number is RetryCount + 1, so a first failure with the
                            // default limit logs "1 of 3".
                            logger.LogError(e, "Try number {RetryCount} of {MaxRetryCount}, Failed to download images for device {DeviceId}:{Pid}", currentDownload.RetryCount + 1, maxRetryDownloadImageCount, download.DeviceId, download.Pid);
                        }

                        TrySchedulingForRetry(currentDownload);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from the enumeration itself, such as a cancelled wait on shutdown, end
                // the consumer for good.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Unexpected error in image download loop");
                }

                break;
            }
        }
    }

    private void TrySchedulingForRetry(DeviceImageDownloadState download)
    {
        // At the limit, a failure event with an empty list is published and the item is dropped.
        if (download.RetryCount >= maxRetryDownloadImageCount)
        {
            subscription.Publish(new DownloadedImages
            {
                DeviceId = download.DeviceId,
                ProductImageData = [],
                Success = false
            });       
            
            return;
        }

        // The copy keeps any image list already resolved, and only the counter changes.
        var retryDownload = download with { RetryCount = download.RetryCount + 1 };

        // The delay runs off the consumer loop so other devices keep being processed; if shutdown
        // cancels the delay, the item is never re-added.
        Task.Run(async () => 
        {
            await Task.Delay(TimeSpan.FromMinutes(retryDownloadImageDelayInMinutes), gracefulShutdownToken);
            imagesDownloads.Add(retryDownload);
        });
    }

    private async Task<DeviceImageDownloadState> GetDeviceImagesToDownloadAsync(DeviceImageDownloadState imageDownloadItem)
    {
        // A retried item that already has images reuses them without resolving again.
        if (imageDownloadItem.ProductImageData != null && imageDownloadItem.ProductImageData.Any())
        {
            return imageDownloadItem;
        }

        // Uses catalog data carried with the device when it has at least one edge, which avoids a
        // cloud query.
        if (imageDownloadItem.ProductImages is {Edges.Count: > 0 })
        {
            var imagesFromProductImages = GetImagesFromProductImages(new ProductImageParam {
                ProductImages = imageDownloadItem.ProductImages,
                ColorCode = imageDownloadItem.ColorCode.ToColorEnum(),
                EarCushionType = imageDownloadItem.EarCushionType,
                });
            
            return imageDownloadItem with {
                ProductImageData = imagesFromProductImages
            };
        }

        var imagesFromCloud = await GetDeviceImagesFromCloud(imageDownloadItem);
        
        return imageDownloadItem with {
            ProductImageData = imagesFromCloud
        };
    }

    private static IEnumerable<ProductImageData> GetImagesFromProductImages(ProductImageParam param)
    {
        if (param.ProductImages == null)
        {
            return [];
        }

        return ProductImageServiceHelper.GetImagesWithTags(param);
    }

    private async Task<IEnumerable<ProductImageData>> GetDeviceImagesFromCloud(DeviceImageDownloadState deviceData)
    {
        // A blank Pid yields an empty list, which the consumer treats as a failure and retries.
        if (string.IsNullOrWhiteSpace(deviceData.Pid))
        {
            return [];
        }

        // Exceptions from the query reach the consumer's catch and lead to a retry.
        ProductImagesCatalogResponse productImagesInfo = await graphQlProductImagesQuery.GetProductImagesDataAsync(deviceData.Pid, gracefulShutdownToken);

        return GetImagesFromProductImages(new ProductImageParam
        {
            ProductImages = productImagesInfo.HardwareProduct.ProductImages,
            ColorCode = deviceData.ColorCode.ToColorEnum(),
            EarCushionType = deviceData.EarCushionType,
        });
    }

    private async Task<IEnumerable<ProductImageData>?> DownloadImagesAndGetImagesDataAsync(IEnumerable<ProductImageData> imagesData)
    {
        var downloadedImages = new List<ProductImageData>();

        foreach (var image in imagesData)
        {
            // Blank URLs are skipped, so a list made only of blank URLs yields an empty result.
            if (string.IsNullOrWhiteSpace(image.Url))
            {
                continue;
            }

            // The name is the last segment of the URL, so a URL ending in /b/img.png gives
            // img.png.
            string fileName = Path.GetFileName(image.Url);

            var localPath = Path.Combine(productImagesPath, fileName);

            // A file already present under that name is reused without downloading.
            if (!fileSystem.FileExists(localPath))
            {
                await webFileDownloader.DownloadAsync(image.Url, productImagesPath, gracefulShutdownToken);
            }

            downloadedImages.Add(new ProductImageData
            {
                Key = image.Key,
                Url = $"{DeviceImageBackgroundServiceConst.MEDIA_PREFIX}{localPath.Replace("\\", "/")}",
                OriginUrl = image.Url
            });
        }

        // Always a list, never null, though the signature allows null.
        return downloadedImages;
    }

    private bool ShouldDownloadDeviceImage(DeviceData deviceData)
    {
        // Downloads when the device has no entry or any listed file is missing; a device with
        // every file present is skipped.
        return !deviceImageDownloaded.ContainsKey(deviceData.DeviceId)
               || deviceImageDownloaded[deviceData.DeviceId].Any(file => !FileExists(file.Url));
    }

    private bool FileExists(string? url)
    {
        // A blank URL counts as a missing file, which makes the device eligible for download
        // again.
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Undoes the URL form built in the download step, turning slashes back into the platform's separator.
        var localPath = url.Replace(DeviceImageBackgroundServiceConst.MEDIA_PREFIX, string.Empty).Replace("/", Path.DirectorySeparatorChar.ToString());
        return !string.IsNullOrWhiteSpace(localPath) && fileSystem.FileExists(localPath);
    }

    private static bool IsEarCushionSetting(string settingName)
    {
        return settingName.Equals("Ear Cushion Type");
    }

    private void UpdateDeviceProperties(DeviceSettingValueRead read)
    {
        // Repeats the null guard for callers other than HandleGetDeviceImage.
        if (read.Setting.ValueEnum == null)
        {
            if(logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("[{DeviceId}] Device setting {SettingName} has no value", read.DeviceId, read.Setting.Name);
            }    
            
            return;
        }

        var device = devicesRepository.GetAttachedDevice(read.DeviceId);
        
        // The new cushion type is set on the attached device before the queue item reads that
        // device's properties.
        device.EarCushionType = read.Setting.ValueEnum.ToEarCushionType();

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("[{DeviceId}] Device setting {SettingName} changed to {Value}", read.DeviceId, read.Setting.Name, read.Setting.ValueEnum);
        }

        // Queues without the cached-files check, so a cushion change fetches images even when
        // files for the device already exist.
        imagesDownloads.Add(new DeviceImageDownloadState
        {
            DeviceId = read.DeviceId,
            Pid = device.Properties.Pid,
            ColorCode = device.Properties.ColorCode,
            EarCushionType = device.Properties.EarCushionType,
            ProductImages = device.Properties.ProductImages,
        });
    }
}
