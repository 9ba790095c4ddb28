/*
 * Joins the system information services to a host and checks the SystemInformationCollected,
 * PublicIpAddressCollected and NetworkInformationCollected events they publish.
 * SystemInformationBus builds that host, optionally against a local CloudServer, and serves as its
 * INetworkChangeEvents so a test can raise InternetAvailable. MacToolOutputs replaces
 * StartProcessAsync with fixed outputs keyed by command and arguments, so the macOS parsing runs
 * without the tools. The remaining tests check MacDeviceIdResolver's order of sources and the
 * gibibyte formatting.
 */
using Cloud;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.SystemInformation;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.MacLegacyDatabase;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SystemEventMonitor;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// 024 as the start joins it here (UseMacSystemInformation on the macOS tool stand-ins of the
/// test command's PATH, UseDfuExecution's IProcess, the cloud catalog), on a bus the test listens
/// to; the network's changes come from the test.
/// </summary>
public sealed class SystemInformationBus : INetworkChangeEvents, IAsyncDisposable
{
    /// <summary>
    /// An endpoint on this machine that the tests expect no answer from; used where no cloud is
    /// started.
    /// </summary>
    public const string NoCloud = "http://127.0.0.1:9/graphql";
    public IServiceProvider Services => host.Services;
    public event EventHandler? InternetAvailable;
    public event EventHandler? InternetUnavailable;
    private readonly IHost host;
    private readonly RecordedEvents events;
    private readonly CancellationTokenSource stop = new();

    /// <summary>
    /// The settings are added after the defaults, so their keys override them. An infoHelper is
    /// registered after UseMacSystemInformation; as the last IInfoHelper registration, it is the
    /// one a single lookup resolves.
    /// </summary>
    public SystemInformationBus(string graphQlEndpoint, string environment = "Production", Dictionary<string, string?>? settings = null, IInfoHelper? infoHelper = null)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = environment });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Constants:ServiceProgramDataPath"] = Directory.CreateTempSubdirectory().FullName,
            ["Lens:GraphQlEndpoint"] = graphQlEndpoint,
            ["Lens:GraphQlRetryWindowInHours"] = "0.0003",
        }).AddInMemoryCollection(settings ?? []);
        // The bus object itself is registered as INetworkChangeEvents, so ComeOnline reaches
        // whatever subscribed to its InternetAvailable.
        builder.Services.AddSingleton<IEnvironmentProvider, EnvironmentProvider>()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .AddSingleton<IFileSystem, FileSystem>()
            .AddSingleton<INetworkChangeEvents>(this)
            .AddTransient<IProcess, Process>()
            .UseConstantsOptions(builder.Configuration)
            .UseLensOptions(builder.Configuration)
            .UseEvents()
            .UseProgramDataDatabase()
            .UseGraphQlQuery(builder.Configuration)
            .UseMacSystemInformation();
        if (infoHelper != null)
            builder.Services.AddSingleton(infoHelper);
        host = builder.Build();
        events = new RecordedEvents(host.Services.GetRequiredService<IBus>(), typeof(SystemInformationCollected), typeof(PublicIpAddressCollected), typeof(NetworkInformationCollected));
        // A constructor can't await, so it blocks until the host's hosted services have started.
        host.StartAsync().Wait();
        events.Start(stop.Token);
    }

    public bool IsNetworkAvailable() => true;

    /// <summary>
    /// Raises InternetAvailable synchronously on the caller's thread.
    /// </summary>
    public void ComeOnline() => InternetAvailable?.Invoke(this, EventArgs.Empty);

    public T Next<T>() where T : IEvent => events.Next<T>();

    public async ValueTask DisposeAsync()
    {
        await host.StopAsync();
        stop.Cancel();
        host.Dispose();
    }
}

/// <summary>
/// MacInfoHelper on given outputs of the macOS tools ("command arguments" → output).
/// </summary>
public sealed class MacToolOutputs(Dictionary<string, string> outputs) : MacInfoHelper(NullLoggerFactory.Instance, null!, null!, null!)
{
    /// <summary>
    /// Text in the layout of system_profiler's hardware overview with the given processor speed.
    /// Its serial number C02ABC and hardware UUID C0FFEE-1 are what the tests expect as ProductId
    /// and ApplicationId.
    /// </summary>
    public static string HardwareOverview(string speed) =>
        $"Hardware:\n\n    Hardware Overview:\n\n      Processor Speed: {speed}\n      Serial Number (system): C02ABC\n      Hardware UUID: C0FFEE-1\n";

    /// <summary>
    /// The key is the command, a space and the arguments. A call with no entry for its key throws
    /// KeyNotFoundException.
    /// </summary>
    public override Task<string> StartProcessAsync(string command, string arguments = "") => Task.FromResult(outputs[command + " " + arguments]);
}

public class SystemInformationTests
{
    /// <summary>
    /// Port 0 lets the server choose a free port; cloud.Urls then gives the address it actually
    /// bound.
    /// </summary>
    private static async Task<WebApplication> CloudAsync()
    {
        var cloud = CloudServer.Build(["--urls", "http://127.0.0.1:0"]);
        await cloud.StartAsync();
        return cloud;
    }

    [Fact]
    public async Task AtStartThisMachineItsPublicIpAndItsNetworkAreReported()
    {
        await using var cloud = await CloudAsync();
        await using var bus = new SystemInformationBus(cloud.Urls.Single() + "/graphql");
        var info = bus.Next<SystemInformationCollected>().SystemInformation;
        Assert.NotEmpty(info.ApplicationId);
        // The reported ApplicationId is also saved under the device id key.
        Assert.Equal(info.ApplicationId, bus.Services.GetRequiredService<IKeyValueDatabase>().Read(GlobalConstants.DeviceIdDatabaseKey));
        // The first line of /proc/meminfo is MemTotal in kB. Integer division of its second field
        // by 1024 gives the expected figure, e.g. 16384000 gives 16000.
        var memoryKib = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal((memoryKib / 1024).ToString(), info.InstalledRam);
        Assert.Equal("127.0.0.1", bus.Next<PublicIpAddressCollected>().PublicIp);
        bus.Next<NetworkInformationCollected>();
    }

    [Fact]
    public async Task WhenTheInternetComesBackThePublicIpIsReportedAgain()
    {
        await using var cloud = await CloudAsync();
        await using var bus = new SystemInformationBus(cloud.Urls.Single() + "/graphql");
        // The events of the start are consumed first, so the next PublicIpAddressCollected can
        // only follow ComeOnline.
        bus.Next<PublicIpAddressCollected>();
        bus.Next<NetworkInformationCollected>();
        bus.ComeOnline();
        Assert.Equal("127.0.0.1", bus.Next<PublicIpAddressCollected>().PublicIp);
    }

    [Fact]
    public async Task InDevelopmentTheSimulatedHostDeviceReplacesTheModelAndBaseBoard()
    {
        // In Development the SimulatedHostDevice settings replace the model and base board; an
        // empty value is reported as empty rather than replaced by the real one.
        await using var bus = new SystemInformationBus(SystemInformationBus.NoCloud, Environments.Development, new()
        {
            ["SimulatedHostDevice:SystemModel"] = "Surface Studio", ["SimulatedHostDevice:BaseBoardManufacturer"] = "Contoso", ["SimulatedHostDevice:BaseBoardProduct"] = "",
        });
        var info = bus.Next<SystemInformationCollected>().SystemInformation;
        Assert.Equal(("Surface Studio", "Contoso", ""), (info.SystemModel, info.BaseBoardManufacturer, info.BaseBoardProduct));
    }

    [Fact]
    public async Task WithoutAnAnswerFromTheCloudAnEmptyPublicIpIsReported()
    {
        await using var bus = new SystemInformationBus(SystemInformationBus.NoCloud);
        // With no answer within the retry window, the public IP is reported as an empty string,
        // and the network information still follows.
        Assert.Equal("", bus.Next<PublicIpAddressCollected>().PublicIp);
        bus.Next<NetworkInformationCollected>();
    }

    [Fact]
    public async Task TheMacToolsOutputsAreParsed()
    {
        // 16 GiB, and 8 cores at a speed without decimals, which the pattern doesn't take: "Dynamic".
        var tools = new MacToolOutputs(new()
        {
            ["sysctl -n hw.memsize"] = "17179869184\n", ["sysctl -n hw.physicalcpu"] = "8\n",
            ["system_profiler SPHardwareDataType"] = MacToolOutputs.HardwareOverview("3 GHz"),
        });
        // Registered after UseMacSystemInformation, tools replaces the helper that would run the
        // real tools.
        await using var bus = new SystemInformationBus(SystemInformationBus.NoCloud, infoHelper: tools);
        var info = bus.Next<SystemInformationCollected>().SystemInformation;
        // 17179869184 bytes / 1024 / 1024 = 16384 MB. ApplicationId and ProductId come from the
        // hardware UUID and the serial number of the overview.
        Assert.Equal(("C0FFEE-1", "16384", "C02ABC"), (info.ApplicationId, info.InstalledRam, info.ProductId));
        Assert.Contains("MEMORY_MB: 16384, CPU_COUNT: 8, CPU_SPEED_GHZ: Dynamic,", info.HostHardware);
        // With a decimal speed the pattern does match, so GetCPUSpeedGHz parses "2.4 GHz" as 2.4.
        Assert.Equal(2.4, new MacToolOutputs(new() { ["system_profiler SPHardwareDataType"] = MacToolOutputs.HardwareOverview("2.4 GHz") }).GetCPUSpeedGHz());
    }

    /// <summary>
    /// Lets the test change the legacy id between resolutions.
    /// </summary>
    private sealed class LegacyApp : IMacLegacyRepository
    {
        public string LegacyDeviceId { get; set; } = string.Empty;
    }

    [Fact]
    public void TheDeviceIdIsTheSavedOneElseTheLegacyOneElseTheHardwareUuid()
    {
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance,
            Options.Create(new ConstantsOptions { ServiceProgramDataPath = Directory.CreateTempSubdirectory().FullName }));
        var legacy = new LegacyApp { LegacyDeviceId = "\"LEGACY-1\"" };
        var tools = new MacToolOutputs(new() { ["system_profiler SPHardwareDataType"] = MacToolOutputs.HardwareOverview("2.4 GHz") });
        // Each call builds a new resolver over the same database, so only what was saved carries
        // over between calls.
        string DeviceId() => new MacDeviceIdResolver(NullLogger<MacDeviceIdResolver>.Instance, database, legacy, tools).DeviceId;

        // Nothing is saved yet, so the legacy id is taken, its quotes stripped, and saved.
        DeviceId();
        Assert.Equal("LEGACY-1", database.Read(GlobalConstants.DeviceIdDatabaseKey));
        legacy.LegacyDeviceId = "LEGACY-2";
        // A saved id wins over a legacy id that has since changed.
        Assert.Equal("LEGACY-1", DeviceId());
        // "undefined", as the earlier app may have written, counts as none.
        database.Save(GlobalConstants.DeviceIdDatabaseKey, "undefined");
        legacy.LegacyDeviceId = "undefined";
        // With both the saved id and the legacy id "undefined", the hardware UUID from the
        // overview is used and saved.
        Assert.Equal("C0FFEE-1", DeviceId());
        Assert.Equal("C0FFEE-1", database.Read(GlobalConstants.DeviceIdDatabaseKey));
    }

    [Fact]
    public void MemoryIsShownInGigabytesToOneDecimal()
    {
        // 17179869184 bytes is exactly 16 GiB, shown without a decimal. 16567500 KiB / 1048576 ≈
        // 15.79999, which rounds to 15.8.
        Assert.Equal("16 GB", Units.BytesToHumanReadableGibibytes(17179869184));
        Assert.Equal("15.8 GB", Units.KibibytesToHumanReadableGibibytes(16567500));
    }
}
