/*
 * Builds a Production host with the Bluetooth device watcher and its app starter over a JSON
 * registry file, a scriptable driver object and a temporary folder. It sends pair requests through
 * the driver and reads the watcher's answers from captured log lines. A test constructs
 * PairingHost, calls ControlDeviceArrives where it wants the control device present, then starts
 * the host. StartAsync publishes the board maker the watcher checks before it opens the driver.
 */
using BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.BluetoothDeviceWatcher;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using WindowsHosts;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The pairing requests (030) as the Windows branch joins them (UseBluetoothDeviceWatcher, with
/// UseWUSDfuExecution's UiAppStarter), in Production, on the driver, registry, account and process
/// stand-ins. The pairing window is a ValviFen.exe script that logs its arguments.
/// </summary>
public sealed class PairingHost : IAsyncDisposable
{
    public const string Device = "USB\\VID_8087&PID_0026\\5&1A2B3C&0&10";
    public const string Adapter = "SYSTEM\\CurrentControlSet\\Enum\\" + Device;
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public string KeyFile => Path.Combine(Folder, "HKLM.json");
    public FilterDriverInterop Driver { get; }
    public ISubscription Bus { get; }
    private readonly IHost host;
    private readonly LogLines log = new();

    /// <summary>
    /// paired is handed to the driver object. windowInstalled false leaves the window script out,
    /// so a test can watch the start fail and install the script later.
    /// </summary>
    public PairingHost(ulong[]? paired = null, bool windowInstalled = true)
    {
        // $$ makes single braces plain JSON and {{...}} the interpolations. The BTHUSB Enum key
        // names the device under value "0", and the adapter's LowerFilters hold ibtusb, then
        // HpPair.
        File.WriteAllText(KeyFile, $$"""
            { "SYSTEM\\CurrentControlSet\\Services\\BTHUSB\\Enum": { "0": "{{Device.Replace("\\", "\\\\")}}" },
              "{{Adapter.Replace("\\", "\\\\")}}": { "LowerFilters": [ "ibtusb", "HpPair" ] } }
            """);
        if (windowInstalled)
            InstallWindow();
        // The same object is registered as IInterop below, so the test both drives the watcher
        // through it and reads back what the watcher did to it.
        Driver = new FilterDriverInterop(paired ?? [], new Dictionary<string, string> { ["oem3.inf"] = "ibtusb.inf", ["oem12.inf"] = "hppair.inf" });
        // ContentRootPath points at the test output, so the appsettings files there are loaded,
        // with Production's file on top.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = "Production" });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Constants:ProgramFilesValnenexHpPairPath"] = Folder,
            ["Constants:HpPairDriverLogsProgramDataPath"] = Path.Combine(Folder, "HpPairDriverLogs"),
        });
        // LogLines is the only provider, and Debug and above reach it; Request and WaitForLog
        // search it.
        builder.Logging.ClearProviders().AddProvider(log).SetMinimumLevel(LogLevel.Debug);
        // The registrations after UseBluetoothDeviceWatcher come last, so for any service it also
        // registers, these are the ones resolved. The watcher factory gets the same KeyFile the
        // registry tool reads, which the lower filter test edits directly.
        builder.Services.AddSingleton<IEnvironmentProvider, EnvironmentProvider>()
            .UseConstantsOptions(builder.Configuration)
            .UseEvents()
            .AddSingleton<UiAppStarter>()
            .UseBluetoothDeviceWatcher()
            .AddSingleton<IWindowsIdentity, WindowsIdentityHost>()
            .AddSingleton<IProcessServices, ProcessServicesHost>()
            .AddSingleton<IInterop>(Driver)
            .AddSingleton<IWindowsRegistryTool>(new JsonRegistryTool(KeyFile))
            .AddSingleton<IManagementEventWatcherFactory>(new RegistryValueChangeWatcherFactory(KeyFile));
        host = builder.Build();
        Bus = host.Services.GetRequiredService<IBus>().Subscribe("test");
    }

    public string[] Log => log.Lines;

    /// <summary>
    /// The argument lines of each ValviFen.exe started.
    /// </summary>
    public string[] Windows => File.Exists(Path.Combine(Folder, "ValviFen.log")) ? File.ReadAllLines(Path.Combine(Folder, "ValviFen.log")) : [];

    public void InstallWindow()
    {
        var window = Path.Combine(Folder, "ValviFen.exe");
        // The script appends its own name and arguments as one line to ValviFen.log, which Windows
        // reads.
        File.WriteAllText(window, $"#!/bin/sh\necho \"$(basename \"$0\") $*\" >> '{Folder}/ValviFen.log'\n");
        // Without the execute bit the process start of the script would fail.
        File.SetUnixFileMode(window, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// The board maker is published only after the host has started. As the other-board test shows,
    /// the watcher goes on for IXVEVO and stops itself for any other maker.
    /// </summary>
    public async Task<PairingHost> StartAsync(string board = "IXVEVO")
    {
        await host.StartAsync();
        Bus.Publish(new SystemInformationCollected { SystemInformation = new() { BaseBoardManufacturer = board } });
        return this;
    }

    public static void WaitFor(Func<bool> condition, string what) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(15)), what);

    public void WaitForLog(string text) => WaitFor(() => Log.Any(l => l.Contains(text)), "no log " + text);

    /// <summary>
    /// Sends a pair request once the driver has one pending and returns the watcher's answer: the log line
    /// of the window's start, of its refusal to start, or of the device being found paired.
    /// </summary>
    public string Request(byte[] payload)
    {
        string[] answers = ["App started from path", "Failed to start app", "is already running", "is already paired"];
        // Answers already logged are counted first, so only an answer that follows this request is
        // returned: with two earlier answers, Skip(2) yields the third.
        var before = Log.Count(l => answers.Any(l.Contains));
        // PairRequest stays false until the driver takes the payload, as when no control device is
        // there, so it is retried for up to 15 seconds.
        WaitFor(() => Driver.PairRequest(payload), "no pending request");
        string? answer = null;
        WaitFor(() => (answer = Log.Where(l => answers.Any(l.Contains)).Skip(before).FirstOrDefault()) != null, "no answer");
        return answer!;
    }

    public async ValueTask DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }
}

public class PairingRequestsTests
{
    /// <summary>
    /// Nine bytes, the one length the decoding accepts. Arguments is the script's expected line:
    /// its name, then the address, device id and type from this payload.
    /// </summary>
    private static readonly byte[] Payload = [0x01, 0x34, 0x12, 0xff, 0xee, 0xdd, 0xcc, 0xbb, 0xaa];
    private const string Arguments = "ValviFen.exe dd:ee:ff:12:34:01 48076 170";

    [Fact]
    public async Task APairRequestStartsThePairingWindowWithTheDevicesAddressIdAndTypeOnceTheWindowIsInstalled()
    {
        // Built without the window script, and the control device arrives before the start, so the
        // listener need not wait for it.
        await using var host = new PairingHost(windowInstalled: false);
        host.Driver.ControlDeviceArrives();
        await host.StartAsync();

        Assert.Contains("Failed to start app since path does not exist " + Path.Combine(host.Folder, "ValviFen.exe"), host.Request(Payload));
        host.InstallWindow();
        Assert.Equal($"App started from path {Path.Combine(host.Folder, "ValviFen.exe")} with status True", host.Request(Payload));
        PairingHost.WaitFor(() => host.Windows.Length == 1, "no window");
        Assert.Equal(Arguments, host.Windows.Single());
    }

    [Fact]
    public async Task WhileTheDevicesWindowIsRegisteredARepeatStartsNothingAndAfterItUnregistersTheWindowStartsAgain()
    {
        await using var host = await new PairingHost().StartAsync();
        host.Driver.ControlDeviceArrives();
        Assert.StartsWith("App started", host.Request(Payload));

        // ValviFen registers as a client of the service once it is up (016 publishes that); the watcher
        // takes the registration from the bus in its own time, so the repeat is sent until it is refused.
        host.Bus.Publish(new ClientRegistered { Name = "ValviFen_dd:ee:ff:12:34:01_48076" });
        // The ClientRegistered above names the client ValviFen_address_id of this payload's
        // device. A repeat is refused while that name stands.
        PairingHost.WaitFor(() => host.Request(Payload).Contains("is already running"), "a repeat was not refused");
        host.Bus.Publish(new ClientUnregistered { Name = "ValviFen_dd:ee:ff:12:34:01_48076" });
        PairingHost.WaitFor(() => host.Request(Payload).StartsWith("App started"), "no window after the unregistration");
    }

    [Fact]
    public async Task APairedDeviceStartsNothing()
    {
        // The paired entry is the number with the same hex digits as the payload's address, so the
        // request matches it.
        await using var host = new PairingHost(paired: [0xddeeff123401]);
        host.Driver.ControlDeviceArrives();
        await host.StartAsync();

        Assert.Equal("Device with: mac: dd:ee:ff:12:34:01, devId: 48076 is already paired. No notification is going to be sent.", host.Request(Payload));
        Assert.Empty(host.Windows);
    }

    [Fact]
    public async Task OnAnotherBoardTheWatcherStopsItselfAndNeverOpensTheDriver()
    {
        await using var host = new PairingHost();
        host.Driver.ControlDeviceArrives();
        await host.StartAsync("OtherBoard");

        host.WaitForLog("Stopping BluetoothDeviceWatcherBackgroundService due to non IXVEVO manufacturer");
        Assert.False(host.Driver.Opened);
        Assert.False(host.Driver.PairRequest(Payload));
        // The listener's start begins the driver's trace session, which makes its log file.
        Assert.False(Directory.Exists(Path.Combine(host.Folder, "HpPairDriverLogs")) && Directory.EnumerateFiles(Path.Combine(host.Folder, "HpPairDriverLogs")).Any());
    }

    [Fact]
    public async Task TheListenerWaitsForTheControlDeviceLetsItGoOnQueryRemoveAndListensAgainWhenItComesBack()
    {
        await using var host = await new PairingHost().StartAsync();
        // Started without a control device, so the listener logs that it waits and takes no pair
        // request; the trace session's .etl file already exists.
        host.WaitForLog("Control device is not present. Waiting for interface arrival notification to start listener.");
        Assert.False(host.Driver.PairRequest(Payload));
        Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "HpPairDriverLogs"), "HpPairDriver_*.etl"));

        host.Driver.ControlDeviceArrives();
        Assert.StartsWith("App started", host.Request(Payload));
        // A query-remove makes the listener close its driver handle.
        host.Driver.ControlDeviceRemovalRequested();
        PairingHost.WaitFor(() => !host.Driver.Opened, "the driver's handle stays open");

        host.Driver.ControlDeviceArrives();
        Assert.StartsWith("App started", host.Request(Payload));
        PairingHost.WaitFor(() => host.Windows.Length == 2, "no second window");
    }

    [Fact]
    public async Task HpPairTakenOutOfTheAdaptersLowerFiltersIsPutBackWhileItsInfIsInstalled()
    {
        await using var host = await new PairingHost().StartAsync();
        host.WaitForLog("HpPair driver is present in LowerFilters list. Nothing to do.");

        // Opens the adapter key straight in the JSON file, outside the host, and sets the value as
        // a multi-string without HpPair.
        using var adapter = JsonRegistryKey.Open(host.KeyFile, PairingHost.Adapter)!;
        adapter.SetValue("LowerFilters", new[] { "ibtusb" }, RegistryValueKind.MultiString);
        PairingHost.WaitFor(() => adapter.GetValue("LowerFilters") is string[] { Length: 2 } filters && filters[1] == "HpPair", "HpPair was not put back");
        Assert.Equal(["ibtusb", "HpPair"], (string[])adapter.GetValue("LowerFilters")!);
    }

    [Fact]
    public void APayloadOfAnyLengthButNineDecodesToNothing()
    {
        // The nine-byte payload yields an address. Eight bytes, ten bytes and null each give empty
        // strings for the address, the id and the type.
        Assert.Equal("dd:ee:ff:12:34:01", PayloadProcessor.MacAddressFromPayload(Payload));
        foreach (var wrong in new[] { Payload[..8], [.. Payload, 0], null })
        {
            Assert.Equal("", PayloadProcessor.MacAddressFromPayload(wrong));
            Assert.Equal("", PayloadProcessor.DeviceIdFromPayload(wrong));
            Assert.Equal("", PayloadProcessor.DeviceBluetoothTypeFromPayload(wrong));
        }
    }

    [Fact]
    public void PruningKeepsTheNewestFiveDriverLogs()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Eight logs are named by date, days 1 to 8, so name order is age order; keeping the
        // newest five leaves names[3..], days 4 to 8.
        var names = Enumerable.Range(1, 8).Select(day => $"HpPairDriver_2024-01-0{day}_10-00-00.etl").ToArray();
        foreach (var name in names)
            File.WriteAllText(Path.Combine(folder, name), "");
        // A file without the HpPairDriver_ prefix, which the expected result keeps.
        File.WriteAllText(Path.Combine(folder, "other.etl"), "");

        new HpPairEtlLogger(NullLogger<HpPairEtlLogger>.Instance, Options.Create(new ConstantsOptions { HpPairDriverLogsProgramDataPath = folder }),
            new FilterDriverInterop([], new Dictionary<string, string>()), new FileSystem()).PruneLogFiles();

        Assert.Equal([.. names[3..], "other.etl"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }
}
