using LensControlService;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Proxy;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Networking;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using SystemEventMonitor;

// The service's start: the generic host as a service, configured from appsettings.json beside it
// over the paths that GlobalConstants computes.
var configFilesErrorMessages = new List<string>();
JsonConfigValidator.IsValid("appsettings.json", AppContext.BaseDirectory, configFilesErrorMessages);

try
{
    using var host = Host.CreateDefaultBuilder(args)
        .UseContentRoot(AppContext.BaseDirectory)
        .ConfigureHostConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string?>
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
        }))
        .UseWindowsService()
        .UseSerilog((context, loggerConfiguration) => loggerConfiguration
            .ReadFrom.Configuration(context.Configuration)
            .Destructure.With<SensitiveDataDestructuringPolicy>()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(context.Configuration["Constants:ServiceLogsProgramDataPath"]!, "LensControlService.log"),
                fileSizeLimitBytes: 10 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 10))
        .ConfigureServices((context, services) =>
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
                .UseDfuExecution()
                .UseDfuValidation()
                .UseDevicePolicies();

            // One switch between the cloud catalog and the offline one that ships beside the service.
            if (context.Configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
            {
                services.UseLocalProductCatalog();
            }
            else
            {
                services.UseGraphQlQuery(context.Configuration)
                    .AddTransient<IWebFileDownloader, WebFileDownloader>()
                    .AddSingleton<INetworkChangeEvents, NetworkChangeEventsWrapper>()
                    .UseLensMessaging()
                    .UseDeviceSettingsPolicies()
                    .UseAuthCache()
                    .UseCloudDeviceSettings();
            }

            if (GlobalConstants.IsWindowsOS)
            {
                services.UseWindowsRegistrySystemDatabase()
                    .AddSingleton<INetwork, WindowsNetwork>()
                    .UseWindowsDesktopInstaller()
                    .UseValnenexUpdateServiceHandler()
                    .UseWUSDfuExecution();
            }
            else
            {
                services.UseMacSystemDatabase()
                    .AddSingleton<INetwork, MacNetwork>()
                    .UseMacDesktopInstaller();
            }
        })
        .Build();

    var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("LensControlService");
    logger.LogInformation("Starting {ExecutableName} {Version}", GlobalConstants.ExecutableName, host.Services.GetRequiredService<ILensControlServiceVersion>().Version);
    ConfigurationLogger.LogConfigurationSettings(logger, host.Services.GetRequiredService<IConfiguration>(), configFilesErrorMessages);
    host.Services.GetRequiredService<IProxyDetector>().Detect();

    await host.StartAsync();
    await host.WaitForShutdownAsync();
    logger.LogInformation("Stopped {ExecutableName}", GlobalConstants.ExecutableName);
    return ExitCodes.ShutdownGracefully;
}
catch (Exception exception)
{
    Log.Fatal(exception, "Service host failed");
    return ExitCodes.ServiceHostFailed;
}
finally
{
    Log.CloseAndFlush();
}
