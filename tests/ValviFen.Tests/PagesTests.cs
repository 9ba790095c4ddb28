using Bunit;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LensControlService.Tests;
using ValviFen.Data;
using ValviFen.Pages;
using ValviFen.Resources;
using ValviFen.Shared;
using ValviFen.StandIns;
using Xunit;

// The page tests change the process's current directory and PATH, and build the device pictures
// table that another test swaps, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValviFen.Tests;

/// <summary>
/// The pages on the services the window's start registers, with the Bluetooth stand-in (one
/// device in range), the stand-ins of Bluetooth settings and the desktop app, and the exit codes
/// that the app asks for.
/// </summary>
public sealed class PagesTests : IDisposable
{
    private const string InRange = "dd:ee:ff:12:34:01";
    /// <summary>
    /// Static, so all tests share one log. StandInStarted matches lines by their start.
    /// </summary>
    private static readonly string StandInLog = Path.Combine(Directory.CreateTempSubdirectory().FullName, "standins.log");
    private readonly BunitContext context = new();
    private readonly LogLines log = new();
    private readonly Exits exits = new();

    static PagesTests()
    {
        // Bluetooth settings are found on the PATH, as Windows finds bthprops.cpl.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/ValviFen")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("VALVIFEN_STANDIN_LOG", StandInLog);
    }

    public PagesTests()
    {
        context.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BluetoothStandIn:DevicesInRange:0"] = InRange,
        }).Build());
        // Exits is registered as IEnvironment, so an exit the app asks for is recorded and the
        // test process keeps running.
        context.Services.AddLogging(logging => logging.AddProvider(log)).AddLocalization()
            .AddSingleton<IFileSystem, FileSystem>()
            .AddSingleton<IEnvironment>(exits)
            .AddSingleton<IStaticProcess, StaticProcess>()
            .AddTransient<IProcess, Process>()
            .AddSingleton<IResourcesManager, ResourcesManager>()
            .AddSingleton<IAppLifetimeManager, AppLifetimeManager>()
            .AddSingleton<ILensDesktopOpener, LensDesktopOpener>()
            .AddSingleton<DataModel>()
            .AddSingleton<IWindowVisibilityService, BrowserWindow>()
            .AddSingleton<IDevicePairingService, StandInDevicePairing>();
    }

    public void Dispose() => context.Dispose();

    /// <summary>
    /// A singleton, so the state set here is the same state the rendered pages read.
    /// </summary>
    private DataModel Model => context.Services.GetRequiredService<DataModel>();

    private NavigationManager Navigation => context.Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// The current page as a path relative to the base, such as "FailedPairing/true".
    /// </summary>
    private string Page => Navigation.ToBaseRelativePath(Navigation.Uri);

    private static bool StandInStarted(string name) => File.Exists(StandInLog) && File.ReadAllLines(StandInLog).Any(l => l.StartsWith(name));

    [Fact]
    public void TheFirstPageShowsTheDevicesPictureAndConnectOrTheNoticeWithoutADevice()
    {
        // As the window's start sets the device from its arguments.
        Model.Device.MacAddress = InRange;
        Model.Device.PathToImage = context.Services.GetRequiredService<IResourcesManager>().GetDeviceImageFilePath("44072");
        var first = context.Render<Pages.Index>();

        Assert.Equal("images/Devices/standin-usb-headset.png", first.Find("[data-test=deviceImageWithButtons-img-deviceImage]").GetAttribute("src"));
        Assert.Equal("Connect", first.Find("[data-test=deviceImageWithButtons-button-connect]").TextContent);
        // With the MAC address cleared, a fresh render shows the no-device notice.
        Model.Device.MacAddress = string.Empty;
        Assert.Contains("No device is attached", context.Render<Pages.Index>().Markup);
    }

    [Theory]
    [InlineData(InRange, null, "SuccessfulPairing")]
    [InlineData("dd:ee:ff:12:34:99", null, "FailedPairing/true")]
    [InlineData("dd:ee:ff:12:34:99", "false", "FailedPairing/false")]
    public void PairingShowsLoadingAndGoesOnToTheSuccessfulPageWhenTheDeviceIsInRangeElseToTheFailedPage(string mac, string? firstTry, string next)
    {
        Model.Device.MacAddress = mac;

        // With FirstTry null, the test expects a failure to go to "FailedPairing/true", the same
        // page as a first try.
        var pairing = context.Render<Pairing>(parameters => parameters.Add(p => p.FirstTry, firstTry));
        pairing.Find("[data-test=deviceImageWithButtons-img-loading]");
        Window.WaitFor(() => Page == next, "not on " + next);

        var paired = next == "SuccessfulPairing";
        // Only a successful pairing marks the device attached and shows the success picture.
        Assert.Equal(paired, Model.Device.Attached);
        Assert.Equal(paired, pairing.FindAll("[data-test=deviceImageWithButtons-img-successful]").Any());
    }

    [Fact]
    public void AFirstFailureCountsDownToAnotherTryASecondDoesNotAndBluetoothSettingsOpen()
    {
        var second = context.Render<FailedPairing>(parameters => parameters.Add(p => p.FirstTry, "false"));
        // Both pages are rendered first, so the single history entry below shows that only the
        // first-try page navigated.
        var first = context.Render<FailedPairing>(parameters => parameters.Add(p => p.FirstTry, "true"));

        // The first try counts down from 3 and then goes to a second pairing try.
        Assert.Equal("Try again (3)", first.Find(".try-again-button").TextContent);
        Window.WaitFor(() => Page == "Pairing/false", "no second try");
        Assert.Single(((Bunit.TestDoubles.BunitNavigationManager)Navigation).History);
        Assert.Equal("Try again ", second.Find(".try-again-button").TextContent);

        second.Find("[data-test=failedPairing-anchor-bluetoothSettings]").Click();
        Window.WaitFor(() => StandInStarted("bthprops.cpl"), "Bluetooth settings not opened");

        // A page left during its countdown goes nowhere.
        context.Render<FailedPairing>(parameters => parameters.Add(p => p.FirstTry, "true"));
        // Disposing the components while the countdown runs must stop it, so the history stays at
        // one entry for five seconds.
        context.DisposeComponentsAsync().Wait();
        Assert.False(SpinWait.SpinUntil(() => ((Bunit.TestDoubles.BunitNavigationManager)Navigation).History.Count > 1, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void ExploreStartsTheDesktopAppAndEndsTheWindowEvenWhenTheAppIsMissing()
    {
        Model.Device.Attached = true;
        var successful = context.Render<SuccessfulPairing>();

        successful.Find("[data-test=deviceImageWithButtons-button-explore]").Click();
        Window.WaitFor(() => StandInStarted("lens-desktop.exe"), "the desktop app not started");
        Assert.Equal([0], exits.Codes);

        // The desktop app is looked for relative to the current directory.
        var current = Environment.CurrentDirectory;
        // The desktop app is not found from an empty temporary directory. The directory is
        // restored in finally because other tests rely on it.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            successful.Find("[data-test=deviceImageWithButtons-button-explore]").Click();
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }

        // The failure is logged, and the window still ends with code 0.
        Assert.Contains(log.Lines, l => l.StartsWith("Error trying to open lens desktop"));
        Assert.Equal([0, 0], exits.Codes);
    }

    [Fact]
    public void DismissEndsTheWindowWithExitCodeZero()
    {
        // The layout is rendered with an empty body, since only its dismiss link is needed.
        var layout = context.Render<MainLayout>(parameters => parameters.Add(p => p.Body, (RenderFragment)(_ => { })));

        layout.Find("[data-test=mainLayout-anchor-dismiss]").Click();

        Assert.Equal([0], exits.Codes);
    }

    /// <summary>
    /// The exit codes the app asked for.
    /// </summary>
    private sealed class Exits : IEnvironment
    {
        /// <summary>
        /// One entry per Exit call, in order, so [0, 0] means two exits were asked for.
        /// </summary>
        public List<int> Codes { get; } = [];

        public void Exit(int exitCode) => Codes.Add(exitCode);
    }
}
