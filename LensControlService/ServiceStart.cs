using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LensControlService;

/// <summary>
/// What the service's start composes: the paths that GlobalConstants computes, and the services.
/// </summary>
public static class ServiceStart
{
    public static Dictionary<string, string?> Constants => new()
    {
        { "Constants:ProgramDataPath", GlobalConstants.ProgramDataPath },
        { "Constants:ServiceProgramDataPath", GlobalConstants.ServiceProgramDataPath },
        { "Constants:DfuProgramDataPath", GlobalConstants.DfuProgramDataPath },
        { "Constants:ServiceLogsProgramDataPath", GlobalConstants.ServiceLogsProgramDataPath },
        { "Constants:ValnenexLensRoomLogsProgramDataPath", GlobalConstants.ValnenexLensRoomLogsProgramDataPath },
        { "Constants:HpPairDriverLogsProgramDataPath", GlobalConstants.HpPairDriverLogsProgramDataPath },
        { "Constants:ClockworkLogsProgramDataPath", GlobalConstants.ClockworkLogsProgramDataPath },
        { "Constants:OobeClientLogsPath", GlobalConstants.OobeClientLogsPath },
        { "Constants:ProgramFilesValnenexNotificationsPath", GlobalConstants.ProgramFilesValnenexNotificationsPath },
        { "Constants:ProgramFilesValnenexHpPairPath", GlobalConstants.ProgramFilesValnenexHpPairPath },
        { "Constants:NugetRootPath", GlobalConstants.NugetRootPath },
        { "Constants:DevicesDataLogsPath", Path.Combine(GlobalConstants.ServiceLogsProgramDataPath, "Devices") },
        // The offline product catalog that ships beside the service.
        { "Lens:ProductCatalogPath", Path.Combine(AppContext.BaseDirectory, "ProductCatalog") },
    };

    public static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        services.Configure<HostOptions>(options => options.ShutdownTimeout = ShutdownTimeouts.ServiceHost);
        services.AddSingleton<IClientContextProvider, ClientContextProvider>()
            .AddSingleton<IEnvironmentProvider, EnvironmentProvider>()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .AddSingleton<IFileSystem, FileSystem>();

        services.UseConstantsOptions(context.Configuration)
            .UseProxyOptions(context.Configuration)
            .UseConfigurationProxy()
            .UseEvents()
            .UseProgramDataDatabase()
            .UseObjectDatabase()
            .UseProtectedStorage()
            .UseLensServiceApiSocketServer()
            .UseDevices(context.Configuration)
            .UseLensOptions(context.Configuration)
            .UseDfuOptions(context.Configuration)
            .UseServiceOptions(context.Configuration)
            .UseSilentAudioOptions(context.Configuration)
            .UseServiceUpdateOptions(context.Configuration)
            .UseImageDownloaderOptions(context.Configuration)
            .UseDfuExecution()
            .UseDfuValidation()
            .UseDevicePolicies()
            // Call control: the primary device (012), the tray's softphones (013), call records, acoustic
            // batches and the acoustic reporting policy (004), the one in-call flag (031).
            .UserCallControlPrimaryDeviceSupport()
            .UseSoftphoneSupport()
            .UseInCallStateEvents()
            .AddHostedService<CallEventsHandlerBackgroundService>()
            // Sleep and resume to the bus, and the network changes that 024 and 032 follow (035);
            // each branch adds its power watcher.
            .UseSystemEvents();

        // One switch between the cloud catalog and the offline one that ships beside the service.
        if (context.Configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
        {
            services.UseLocalProductCatalog()
                .UseGetCloudlessDeviceImageEvents();
        }
        else
        {
            services.UseGraphQlQuery(context.Configuration)
                .AddTransient<IWebFileDownloader, WebFileDownloader>()
                .UseGetDeviceImageEvents()
                .UseLensMessaging()
                .UseDeviceSettingsPolicies()
                .UseAuthCache()
                .UseCloudDeviceSettings()
                .UseCallStatistics();
        }

        if (GlobalConstants.IsWindowsOS)
        {
            services.UseWindowsRegistrySystemDatabase()
                .UseWindowsSystemInformation()
                .UseWindowsDesktopInstaller()
                .UseValnenexUpdateServiceHandler()
                .UseWUSDfuExecution()
                // Bluetooth pairing requests from the filter driver start the pairing window (030).
                .UseBluetoothDeviceWatcher()
                // The room system's settings, plugin app and call state (001, 023), Windows-only.
                .UseMtrSettings()
                .AddHostedService<Mtr.MtrBackgroundService>()
                // Power (035) and session (019) events, Windows-only.
                .UseWindowsSystemEvents()
                .UseWindowsSessionEvents();
        }
        else
        {
            services.UseMacSystemDatabase()
                .UseMacSystemInformation()
                .UseMacDesktopInstaller()
                .UseMacSystemEvents();
        }
    }
}
