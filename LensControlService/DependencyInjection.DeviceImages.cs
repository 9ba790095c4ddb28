/*
 * Extension methods that register the device-image services with the service collection. One
 * method adds the image data store with the download-based image service and its downloader.
 * Another adds the same store with the cloudless service. A third binds the downloader options to
 * configuration.
 */
namespace LensControlService;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Utilities.ConfigurationOptions;
using LensControlService.DeviceImages;
using LensControlService.DeviceImages.Data;

public static partial class DependencyInjection
{
    public static IServiceCollection UseGetDeviceImageEvents(this IServiceCollection services)
    {
        return services
            .AddSingleton<IDeviceProductImageDataIO, DeviceProductImageDataIO>()
            .AddHostedService<DeviceImageBackgroundService>()
            .AddHostedService<DeviceImageDownloaderBackgroundService>();
    }

    /// <summary>
    /// Binds ImageDownloaderOptions to the "ImageDownloader" section so that consumers can take the
    /// values as options.
    /// </summary>
    public static IServiceCollection UseImageDownloaderOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .Configure<ImageDownloaderOptions>(configuration.GetSection("ImageDownloader"));
    }

    /// <summary>
    /// Registers the cloudless service in place of the two download services, with the same data
    /// store registration as UseGetDeviceImageEvents.
    /// </summary>
    public static IServiceCollection UseGetCloudlessDeviceImageEvents(this IServiceCollection services)
    {
        return services
            .AddSingleton<IDeviceProductImageDataIO, DeviceProductImageDataIO>()
            .AddHostedService<CloudlessDeviceImageBackgroundService>();
    }
}
