/*
 * Registers the lens messaging, options and local product catalog services with the dependency
 * injection container through three extension methods that the host can chain. Registrations are
 * singletons unless stated otherwise, so every consumer shares one instance for the host's
 * lifetime. The two hosted services are started and stopped by the host itself.
 */
using LensControlService.CloudConnectivity.Authentication;
using LensControlService.CloudConnectivity.BlobStorageClient;
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.Encryption;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.LensMessaging;
using LensControlService.LensMessaging.Authentication;
using LensControlService.LensMessaging.DeviceLoggingHelper;
using LensControlService.LensMessaging.LogFiles;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Only ILensMessager is transient, so each resolution gets a fresh messager while the clients,
    /// encryption and auth services it may depend on stay shared singletons.
    /// </summary>
    public static IServiceCollection UseLensMessaging(this IServiceCollection services)
    {
        return services
            .AddSingleton<ITelemetryConfigurationService, TelemetryConfigurationService>()
            .AddSingleton<ITelemetryForwarder, TelemetryForwarder>()
            .AddSingleton<LensMessageSender>()
            .AddSingleton<IDeviceLoggingHelper, DeviceLoggingHelper>()
            .AddSingleton<ILogFilesUploader, LogFilesUploader>()
            .AddSingleton<ILogFileCompressor, LensMessaging.LogFileCompressor.LogFileCompressor>()
            .AddSingleton<IBlobClientFactory, BlobClientFactory>()
            .AddSingleton<IDeviceRegistration, DeviceRegistration>()
            .AddSingleton<ILensAuthLoginless, LensAuthLoginless>()
            .AddSingleton<ILensEncryption, LensEncryption>()
            .AddSingleton<ILensAuth, LensAuth>()
            .AddSingleton<ILensDeviceClient, LensDeviceClient>()
            .AddTransient<ILensMessager, LensMessager>()
            .AddHostedService<LensMessagingBackgroundService>()
            .AddHostedService<TelemetryZooEntityUpdateService>();
    }

    /// <summary>
    /// Binds the "TelemetryForwarder" and "Lens" configuration sections to their options types; a
    /// missing section leaves the options at their default values.
    /// </summary>
    public static IServiceCollection UseLensOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .Configure<TelemetryForwarderOptions>(configuration.GetSection("TelemetryForwarder"))
            .Configure<LensOptions>(configuration.GetSection("Lens"));
    }

    /// <summary>
    /// Use local product catalog as manual fallback method in case of network connection issues.
    /// </summary>
    public static IServiceCollection UseLocalProductCatalog(this IServiceCollection services)
    {
        // IGraphQlQuery is mapped to the local catalog query here; with Microsoft dependency
        // injection the last registration for an interface wins when a single instance is
        // resolved, so call order against other IGraphQlQuery registrations matters.
        return services
            .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
            .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
            .AddSingleton<IWebFileDownloaderFactory, WebFileDownloaderFactory>()
            .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>();
    }
}
