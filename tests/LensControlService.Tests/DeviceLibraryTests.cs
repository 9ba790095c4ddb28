using System.Collections.Concurrent;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The device library on the stand-in native library (stubs/PolyBus), which the build puts beside
/// the tests. The native library is one per process, so these tests run one at a time.
/// </summary>
[Collection("PolyBus stand-in")]
public class DeviceLibraryTests
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "clockwork");
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private sealed class Running : IAsyncDisposable
    {
        public ValnenexBusLibrary Library { get; }
        public List<DeviceNotificationData> Enumerated { get; } = [];
        public BlockingCollection<object> Events { get; } = [];
        private readonly CancellationTokenSource stop = new();
        private readonly Task pump;

        public Running(int debounceMilliseconds = 0)
        {
            var debouncer = new ServiceCollection()
                .Configure<NotificationDebouncerSettings>(o => o.DebounceIntervalMilliseconds = debounceMilliseconds)
                .BuildServiceProvider().GetRequiredService<IOptionsMonitor<NotificationDebouncerSettings>>();
            Library = new ValnenexBusLibrary(NullLogger<ValnenexBusLibrary>.Instance, Options.Create(new ValnenexBusOptions()),
                new ClientContextProvider(), new LibraryNotificationDebouncerFactory(debouncer),
                new SettingsMetadataCache(NullLogger<SettingsMetadataCache>.Instance));
            Library.Enumerated += devices => Enumerated.AddRange(devices);
            Library.Attached += data => { Events.Add(("attached", data)); return true; };
            Library.Detached += data => { Events.Add(("detached", data)); return true; };
            Library.Updated += data => Events.Add(("updated", data));
            Library.SettingChanged += data => Events.Add(data);
            Library.CallControlEventReceived += (command, json) => Events.Add((command, json));
            pump = Library.InitializeAsync(stop.Token);
        }

        public T Next<T>(Func<T, bool> match)
        {
            while (Events.TryTake(out var item, Wait))
            {
                if (item is T typed && match(typed))
                {
                    return typed;
                }
            }

            throw new TimeoutException("no " + typeof(T).Name);
        }

        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            await pump.WaitAsync(Wait);
            Library.Dispose();
        }
    }

    private static void Control(string line) =>
        File.AppendAllText(Path.Combine(Folder, "PolyBus.control"), line + "\n");

    [Fact]
    public async Task EnumeratesTheAttachedDevicesAndReadsTheirProperties()
    {
        await using var running = new Running();
        Assert.True(SpinWait.SpinUntil(() => running.Enumerated.Count > 0, Wait));

        Assert.Equal(["usb-camera-1", "usb-headset-1"], running.Enumerated.Select(d => d.BusDeviceId).Order());
        var headset = running.Enumerated.Single(d => d.BusDeviceId == "usb-headset-1");
        Assert.Equal((0x047F, 0xAC28, DeviceType.Headset, DeviceConnection.Usb), (headset.Vid, headset.Pid, headset.DeviceType, headset.Connection));
        Assert.Equal(DeviceType.Camera, running.Enumerated.Single(d => d.BusDeviceId == "usb-camera-1").DeviceType);
        Assert.Equal("1.0.0-standin", running.Library.GetVersion());
        Assert.Equal("SI2H0001", running.Library.GetProperty("usb-headset-1", DeviceProperty.SerialNumber));
        Assert.Equal("1.4.2", running.Library.GetProperty("usb-headset-1", DeviceProperty.FirmwareVersion));
    }

    [Fact]
    public async Task SettingsAreReadWrittenAndChangedOnTheDevice()
    {
        await using var running = new Running();
        Assert.True(SpinWait.SpinUntil(() => running.Enumerated.Count > 0, Wait));

        var settings = await running.Library.GetSettingsAsync("usb-headset-1", true, CancellationToken.None);
        Assert.Equal("Standard", settings.Single(s => s.Name == "ANC Mode").ValueEnum);

        await running.Library.SetSettingAsync(new DeviceSettingRequestData { Path = "usb-headset-1", SettingName = "ANC Mode", SettingValue = "Advanced" }, CancellationToken.None);
        Assert.Equal("Advanced", running.Next<SettingChangeEventData>(e => e.Setting.Name == "ANC Mode").Setting.ValueEnum);
        Assert.Equal("Advanced", (await running.Library.GetSettingAsync("usb-headset-1", "ANC Mode", CancellationToken.None)).ValueEnum);

        Control("setting usb-headset-1 Mute Reminder Time = 30");
        var changed = running.Next<SettingChangeEventData>(e => e.Setting.Name == "Mute Reminder Time");
        Assert.Equal(("usb-headset-1", 30L), (changed.Path, changed.Setting.ValueInt));

        // A value the device refuses, and a name it doesn't have, fail without stopping the library.
        await Assert.ThrowsAsync<InvalidOperationException>(() => running.Library.SetSettingAsync(
            new DeviceSettingRequestData { Path = "usb-headset-1", SettingName = "ANC Mode", SettingValue = "Loud" }, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => running.Library.GetSettingAsync("usb-headset-1", "No Such Setting", CancellationToken.None));
        Assert.Equal("Advanced", (await running.Library.GetSettingAsync("usb-headset-1", "ANC Mode", CancellationToken.None)).ValueEnum);
    }

    [Fact]
    public async Task DevicesAttachedAndDetachedByHandAreReported()
    {
        await using var running = new Running();
        Assert.True(SpinWait.SpinUntil(() => running.Enumerated.Count > 0, Wait));

        Control("attach usb-headset-2");
        Assert.Equal("usb-headset-2", running.Next<(string, DeviceNotificationData)>(e => e.Item1 == "attached").Item2.BusDeviceId);
        Assert.NotEmpty(await running.Library.GetSettingsAsync("usb-headset-2", false, CancellationToken.None));

        Control("update usb-headset-2 deviceName \"Renamed\"");
        Assert.Equal("Renamed", running.Next<(string, DeviceNotificationData)>(e => e.Item1 == "updated").Item2.Name);

        Control("detach usb-headset-2");
        running.Next<(string, DeviceNotificationData)>(e => e.Item1 == "detached");
        await Assert.ThrowsAsync<InvalidOperationException>(() => running.Library.GetSettingAsync("usb-headset-2", "ANC Mode", CancellationToken.None));
    }

    [Fact]
    public async Task LogSettingsControlRequestsAndThePrimaryDevice()
    {
        await using var running = new Running();
        Assert.True(SpinWait.SpinUntil(() => running.Enumerated.Count > 0, Wait));

        var logPath = Path.Combine(Path.GetTempPath(), "standin-library.log");
        running.Library.SetLoggingConfiguration(logPath, 4);
        var log = running.Library.GetLoggingConfiguration();
        Assert.Equal((logPath, 4), (log.Path, log.LogLevel));

        running.Library.Reboot("usb-headset-1");
        running.Library.Reset("usb-camera-1");
        var actions = File.ReadAllText(Path.Combine(Folder, "PolyBus.actions.log"));
        Assert.Contains("restart usb-headset-1", actions);
        Assert.Contains("reset usb-camera-1", actions);

        await running.Library.SendCallControlRequestSetPrimaryDeviceAsync("usb-camera-1", CancellationToken.None);
        var primary = running.Next<(BusCallControlCommands, string)>(e => e.Item1 == BusCallControlCommands.PrimaryDeviceChanged);
        Assert.Contains("usb-camera-1", primary.Item2);
    }

    [Fact]
    public void EqualNotificationsAreHeldBackWithinTheDebounceInterval()
    {
        var options = new ServiceCollection()
            .Configure<NotificationDebouncerSettings>("short", o => o.DebounceIntervalMilliseconds = 200)
            .Configure<NotificationDebouncerSettings>("off", o => o.DebounceIntervalMilliseconds = 0)
            .BuildServiceProvider().GetRequiredService<IOptionsMonitor<NotificationDebouncerSettings>>();
        var factory = new LibraryNotificationDebouncerFactory(options);
        var debouncer = factory.Create<(string, Setting)>("short");
        var setting = new Setting { Name = "ANC Mode", Value = "Off" };

        Assert.True(debouncer.ShouldBeProcessed(("a", setting)));
        Assert.False(debouncer.ShouldBeProcessed(("a", setting with { })));
        Assert.True(debouncer.ShouldBeProcessed(("b", setting)));
        Thread.Sleep(250);
        Assert.True(debouncer.ShouldBeProcessed(("a", setting)));

        var off = factory.Create<string>("off");
        Assert.True(off.ShouldBeProcessed("x") && off.ShouldBeProcessed("x"));
    }
}
