/*
 * Extension methods that register the DFU execution, software-update and options types in the
 * dependency injection container. Each returns the same IServiceCollection, so startup code can
 * chain them. The options methods bind one named configuration section each. The desktop installer
 * is bound separately, so the host can choose the Windows or Mac type.
 */
using LensControlService.DfuExecution;
using LensControlService.DfuExecution.Executor;
using LensControlService.DfuExecution.ValnenexUpdateServicesHandler;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;
using LensControlService.DfuExecution.SoftwareUpdate;
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Process = LensControlService.Utilities.Wrappers.Process.Process;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Transient types get a new instance on every resolve, while singletons such as the file
    /// system and HTTP wrappers are shared for the process lifetime. The two hosted services start
    /// with the host, in the order they are added. No ILensDesktopInstaller is bound here; one of
    /// the installer methods below provides it.
    /// </summary>
    public static IServiceCollection UseDfuExecution(this IServiceCollection services)
    {
        return services
            .AddTransient<ILocalDfuRepository, LocalDfuRepository>()
            .AddSingleton<IFirmwareVersionGetter, FirmwareVersionGetter>()
            .AddSingleton<IFileSystem, FileSystem>()
            .AddTransient<IProcess, Process>()
            .AddSingleton<IStaticProcess, StaticProcess>()
            .AddTransient<IEventAwaiter, EventAwaiter>()
            .AddTransient<IExecutor, DfuExecutor>()
            .AddSingleton<IHttpClient, Utilities.Wrappers.HttpClient>()
            .AddSingleton<IValnenexUpdateServicesHandler, ValnenexUpdateServicesHandler>()
            .AddSingleton<IDfuSupportedDevicesHelper, DfuSupportedDevicesHelper>()
            .AddTransient<ISoftwareUpdateHandler, SoftwareUpdateHandler>()
            .AddTransient<ISoftwareComponentUpdater, SoftwareComponentUpdater>()
            .AddTransient<ILensControlServiceUpdater, LensControlServiceUpdater>()
            .AddHostedService<DfuExecutionBackgroundService>()
            .AddHostedService<LensDesktopSoftwareUpdateBackgroundService>();
    }

    public static IServiceCollection UseDfuOptions(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binds the "Dfu" section to DfuOptions by property name. If the section is absent,
        // GetSection returns an empty section, and the options keep their default values instead
        // of failing.
        return services.Configure<DfuOptions>(
            configuration.GetSection("Dfu"));
    }

    public static IServiceCollection UseServiceOptions(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        return services.Configure<ServiceOptions>(
            configuration.GetSection("Service"));
    }

    public static IServiceCollection UseSilentAudioOptions(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        return services.Configure<SilentAudioOptions>(
            configuration.GetSection("SilentAudio"));
    }

    public static IServiceCollection UseServiceUpdateOptions(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        return services.Configure<ServiceAutomaticUpdateOptions>(
            configuration.GetSection("ServiceUpdate"));
    }

    /// <summary>
    /// Registers the handler as a singleton, plus a background service. The handler is also added
    /// in UseDfuExecution; if both are called, resolving a single instance returns the last
    /// registration.
    /// </summary>
    public static IServiceCollection UseValnenexUpdateServiceHandler(this IServiceCollection services)
    {
        return services
            .AddSingleton<IValnenexUpdateServicesHandler, ValnenexUpdateServicesHandler>()
            .AddHostedService<ValnenexUpdateServicesHandlerBackgroundService>();
    }

    public static IServiceCollection UseWindowsDesktopInstaller(this IServiceCollection services)
    {
        return services.AddTransient<ILensDesktopInstaller, LensDesktopInstaller>();
    }

    /// <summary>
    /// Binds the same interface as the Windows method, but to the Mac type. If both methods run, a
    /// single resolve returns the type added later.
    /// </summary>
    public static IServiceCollection UseMacDesktopInstaller(this IServiceCollection services)
    {
        return services.AddTransient<ILensDesktopInstaller, MacLensDesktopInstaller>();
    }
}
