/*
 * Validates appsettings.json, builds the host and runs it until shutdown, then turns the outcome
 * into an exit code. Validation problems are only collected here and are logged with the
 * configuration once logging exists. Proxy detection runs after the host is built and before it
 * starts. Any exception while building or running is logged as fatal, and the log is flushed on
 * every path.
 */
using LensControlService;
using LensControlService.Interfaces.Proxy;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

// The service's start: the generic host as a service, configured from appsettings.json beside it
// over the paths that GlobalConstants computes.
var configFilesErrorMessages = new List<string>();
// The result is ignored, so an invalid file doesn't stop the start; its messages go to the log
// below.
JsonConfigValidator.IsValid("appsettings.json", AppContext.BaseDirectory, configFilesErrorMessages);

try
{
    // The log folder comes from the in-memory constants. Log files roll over at 10 MiB (10 × 1024
    // × 1024 bytes), and at most ten are kept.
    using var host = Host.CreateDefaultBuilder(args)
        .UseContentRoot(AppContext.BaseDirectory)
        .ConfigureHostConfiguration(configuration => configuration.AddInMemoryCollection(ServiceStart.Constants))
        .UseWindowsService()
        .UseSerilog((context, loggerConfiguration) => loggerConfiguration
            .ReadFrom.Configuration(context.Configuration)
            .Destructure.With<SensitiveDataDestructuringPolicy>()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(context.Configuration["Constants:ServiceLogsProgramDataPath"]!, "LensControlService.log"),
                fileSizeLimitBytes: 10 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 10))
        .ConfigureServices(ServiceStart.ConfigureServices)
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
