using System.Collections.Concurrent;
using System.Diagnostics;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces.Configuration;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// Starts the service from its start, on the stand-in device library, for the device jobs.
/// </summary>
public sealed class RunningService : IAsyncLifetime
{
    public string DataPath { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data");
    private Process? service;

    public async Task InitializeAsync()
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LensControlService")) { RedirectStandardOutput = true };
        startInfo.Environment["Constants__ServiceProgramDataPath"] = DataPath;
        startInfo.Environment["Constants__ServiceLogsProgramDataPath"] = Path.Combine(DataPath, "..", "logs");
        service = Process.Start(startInfo)!;
        string? line;
        while ((line = await service.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))) != null
               && !line.Contains("Loaded device library"))
        {
        }

        _ = service.StandardOutput.ReadToEndAsync();
    }

    public async Task DisposeAsync()
    {
        Process.Start("kill", $"-TERM {service!.Id}")!.WaitForExit();
        await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }
}

[Collection("PolyBus stand-in")]
public class DeviceJobsTests : IClassFixture<RunningService>, IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly JsonSocketClient client;
    private readonly BlockingCollection<JsonMessage> received = [];

    public DeviceJobsTests(RunningService service)
    {
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance,
            Options.Create(new ConstantsOptions { ServiceProgramDataPath = service.DataPath }));
        client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, database, new EncryptionService());
        var registered = new TaskCompletionSource();
        client.RegisterMessageHandler<ClientRegistered>(_ => registered.TrySetResult());
        var registration = new RegisterClient { Name = "DeviceJobsTests" };
        registration.SubscribeTo<ClientRegistered>();
        foreach (var type in new[] { typeof(DeviceAttached), typeof(DeviceDetached), typeof(DeviceUpdated), typeof(DeviceSettingsRead), typeof(DeviceSettingValueRead),
                     typeof(DeviceSettingUpdated), typeof(DeviceDeleted), typeof(DeviceListCleaned), typeof(DevicesEnumerated), typeof(DevicePasswordChangedReceived),
                     typeof(DeviceLibraryLogRetrieved), typeof(DeviceStatusUpdate), typeof(ErrorOccurred), typeof(DeviceList), typeof(CSRCreated) })
        {
            registration.Subscriptions.Add(type.Name);
            typeof(DeviceJobsTests).GetMethod(nameof(Receive), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(type).Invoke(this, null);
        }

        client.Connected += () => client.Send(registration, registerClient: true);
        client.Start();
        registered.Task.Wait(Wait);
    }

    private void Receive<T>() where T : JsonMessage => client.RegisterMessageHandler<T>(received.Add);

    public void Dispose() => client.Dispose();

    private T Next<T>(Func<T, bool>? match = null) where T : JsonMessage
    {
        while (received.TryTake(out var message, Wait))
        {
            if (message is T typed && (match == null || match(typed)))
            {
                return typed;
            }
        }

        throw new TimeoutException("no " + typeof(T).Name);
    }

    private static void Control(string line) =>
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "clockwork", "PolyBus.control"), line + "\n");

    private DeviceData Device(string serialNumber)
    {
        client.Send(new GetDeviceList());
        return Next<DeviceList>().DevicesProperties.Single(d => d.SerialNumber == serialNumber);
    }

    [Fact]
    public void ListsTheDevices()
    {
        client.Send(new GetDeviceList());
        var devices = Next<DeviceList>().DevicesProperties;

        Assert.Contains(devices, d => d.SerialNumber == "SI2H0001" && d.DeviceType == DeviceType.Headset && d.Attached);
        Assert.Contains(devices, d => d.DeviceType == DeviceType.Camera && d.Attached);
    }

    [Fact]
    public void DevicesAttachedAndDetachedByHandAreReportedAndKeptAsHistorical()
    {
        Control("attach usb-headset-2");
        var attached = Next<DeviceAttached>(e => e.Properties.DeviceType == DeviceType.Headset && e.Properties.SerialNumber != "SI2H0001").Properties;

        Control("update usb-headset-2 deviceName \"Renamed headset\"");
        Next<DeviceUpdated>(e => e.Properties.DeviceId == attached.DeviceId);

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == attached.DeviceId);
        Assert.False(Device(attached.SerialNumber).Attached);

        client.Send(new DeviceRemovalRequested { DeviceId = attached.DeviceId });
        Next<DeviceDeleted>(e => e.DeviceId == attached.DeviceId);
        client.Send(new GetDeviceList());
        Assert.DoesNotContain(Next<DeviceList>().DevicesProperties, d => d.DeviceId == attached.DeviceId);

        client.Send(new DeviceListCleanupRequested());
        Assert.All(Next<DeviceListCleaned>().DevicesProperties, d => Assert.True(d.Attached));
    }
}
