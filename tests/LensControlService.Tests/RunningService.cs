/*
 * Runs the built service as a child process next to an in-process cloud server. Environment
 * variables point it at temporary folders, the cloud's bound address and the commands under
 * stubs/installers, and the process is kept for restarts. ServiceClientTests connects a socket
 * client to the running service and subscribes it to the device messages. Tests then take replies
 * from a queue by type and predicate. InitializeAsync must start the cloud before the service, as
 * the service's endpoints are read from the cloud's address.
 */
using System.Diagnostics;
using Cloud;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces.Configuration;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// Starts the cloud stand-in on a free port, then the service from its start, on the stand-in
/// device library. The device jobs run offline, so the cloud is up only to show it isn't asked.
/// </summary>
public class RunningService : IAsyncLifetime
{
    public string DataPath { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data");
    public RequestLog CloudRequests => cloud!.Services.GetRequiredService<RequestLog>();
    /// <summary>
    /// Where the firmware update tools and the installers stand-ins log their arguments.
    /// </summary>
    public string ExecutorLog => Path.Combine(DataPath, "..", "executor.log");
    public string InstallerLog => Path.Combine(DataPath, "..", "installers.log");
    /// <summary>
    /// Subclasses override these: Offline sets DisableCloudConnectivity, and the Environment
    /// entries are applied last, over every value set here.
    /// </summary>
    protected virtual bool Offline => true;
    protected virtual Dictionary<string, string> Environment => [];
    private WebApplication? cloud;
    private Process? service;

    public virtual async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; cloud.Urls is read only after StartAsync,
        // when it holds the bound address.
        cloud = CloudServer.Build(["--urls", "http://127.0.0.1:0"]);
        await cloud.StartAsync();
        service = await StartAsync(DataPath);
    }

    /// <summary>
    /// A service on the given data path, once it has loaded the device library.
    /// </summary>
    public async Task<Process> StartAsync(string dataPath)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LensControlService")) { RedirectStandardOutput = true };
        startInfo.Environment["Constants__ServiceProgramDataPath"] = dataPath;
        // ProgramDataPath is the data folder's parent. The logs, the plist, dfu and the two
        // argument logs sit beside data in it.
        startInfo.Environment["Constants__ProgramDataPath"] = Path.GetDirectoryName(dataPath);
        startInfo.Environment["Constants__ServiceLogsProgramDataPath"] = Path.Combine(dataPath, "..", "logs");
        startInfo.Environment["Lens__DisableCloudConnectivity"] = Offline.ToString();
        startInfo.Environment["Lens__GraphQlEndpoint"] = cloud!.Urls.Single() + "/graphql";
        // A retry window of 0.002 hours is 7.2 seconds.
        startInfo.Environment["Lens__GraphQlRetryWindowInHours"] = "0.002";
        startInfo.Environment["Lens__AuthTokenEndpoint"] = cloud!.Urls.Single() + "/oauth/token";
        // The firmware and installer stand-ins (README), and the desktop app's version in a plist.
        var plist = Path.Combine(dataPath, "..", "LensDesktop.plist");
        File.WriteAllText(plist, "<plist><dict><key>Version</key><string>1.0.0</string></dict></plist>");
        startInfo.Environment["MacRegistryPlistFiles__0"] = plist;
        startInfo.Environment["Constants__DfuProgramDataPath"] = Path.Combine(dataPath, "..", "dfu");
        startInfo.Environment["Dfu__SilentUpdateInitialDelayInSeconds"] = "0";
        startInfo.Environment["STUBDFU_LOG"] = ExecutorLog;
        startInfo.Environment["INSTALLERS_LOG"] = InstallerLog;
        // Prepends the repository's stubs/installers folder, five levels above the build output,
        // so commands there are found before any with the same name. ':' is the Unix path
        // separator.
        startInfo.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/installers")) + ":" + startInfo.Environment["PATH"];
        foreach (var (name, value) in Environment)
            startInfo.Environment[name] = value;
        var started = Process.Start(startInfo)!;
        string? line;
        // Each read may wait 30 seconds before WaitAsync throws. A null line, the end of output,
        // also ends the loop, so a service that exits early is returned as it is.
        while ((line = await started.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))) != null
               && !line.Contains("Loaded device library"))
        {
        }

        // Keeps draining the redirected output, so a full pipe never blocks the service's writes.
        _ = started.StandardOutput.ReadToEndAsync();
        return started;
    }

    /// <summary>
    /// Stops the service and starts it again on the same data.
    /// </summary>
    public async Task RestartAsync()
    {
        // The old process is fully gone before the new one opens the same data.
        await StopAsync(service!);
        service = await StartAsync(DataPath);
    }

    public static async Task StopAsync(Process service)
    {
        // kill -TERM lets the service shut down as on a normal stop, where Process.Kill would send
        // SIGKILL; the wait then throws after 30 seconds.
        Process.Start("kill", $"-TERM {service.Id}")!.WaitForExit();
        await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        // The service stops before the cloud it may talk to.
        await StopAsync(service!);
        await cloud!.DisposeAsync();
    }
}

public class RunningCloudService : RunningService
{
    /// <summary>
    /// Connectivity is on, so the service uses the cloud's GraphQL and token endpoints.
    /// </summary>
    protected override bool Offline => false;
}

/// <summary>
/// A client of the running service, registered for the device messages, and the device stand-in's
/// control file.
/// </summary>
public abstract class ServiceClientTests : IDisposable
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    protected const string Headset = "PLT_0XAC28_SI2H0001";
    protected const string Camera = "PLT_0X92F0_SI2C0001";
    protected static readonly string ActionLog = Path.Combine(AppContext.BaseDirectory, "clockwork", "PolyBus.actions.log");
    protected readonly JsonSocketClient client;
    private readonly List<JsonMessage> received = [];

    protected ServiceClientTests(RunningService service)
    {
        // The database is opened on the service's DataPath, the folder the service was given as
        // ServiceProgramDataPath.
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance,
            Options.Create(new ConstantsOptions { ServiceProgramDataPath = service.DataPath }));
        client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, database, new EncryptionService());
        var registered = new TaskCompletionSource();
        // TrySetResult, since more than one ClientRegistered may arrive: the registration is sent
        // on every connection.
        client.RegisterMessageHandler<ClientRegistered>(_ => registered.TrySetResult());
        var registration = new RegisterClient { Name = GetType().Name };
        registration.SubscribeTo<ClientRegistered>();
        // Each type is subscribed by name and given a handler through Receive<T>. Receive<T> is
        // called by reflection because the type is only known at run time here.
        foreach (var type in new[] { typeof(DeviceAttached), typeof(DeviceDetached), typeof(DeviceUpdated), typeof(DeviceSettingsRead), typeof(DeviceSettingValueRead),
                     typeof(DeviceSettingUpdated), typeof(DeviceDeleted), typeof(DeviceListCleaned), typeof(DevicesEnumerated), typeof(DevicePasswordChangedReceived),
                     typeof(DeviceLibraryLogRetrieved), typeof(DeviceStatusUpdate), typeof(ErrorOccurred), typeof(DeviceList), typeof(CSRCreated),
                     typeof(DfuStatusChanged), typeof(DeviceDFUStatusResponse), typeof(GetAvailableDeviceFirmwareResponse), typeof(ScheduleDfuRequested),
                     typeof(DeviceRequestedToBeReplugged), typeof(DfuAutomaticUpdateSettingsChanged), typeof(NewestSoftwareVersionRetrieved),
                     typeof(SoftwareUpdateExecutionStatusChanged), typeof(LensDesktopUpdateStatusEvent), typeof(CallUsageRetrieved),
                     typeof(NewPrimaryDeviceSet), typeof(SoftphonesRegistered), typeof(SoftphoneControl) })
        {
            registration.Subscriptions.Add(type.Name);
            typeof(ServiceClientTests).GetMethod(nameof(Receive), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(type).Invoke(this, null);
        }

        // Hooked before Start, so the first connection sends the registration; every reconnection
        // sends it again.
        client.Connected += () => client.Send(registration, registerClient: true);
        client.Start();
        // Blocks for up to 15 seconds while waiting for the service's ClientRegistered.
        Assert.True(registered.Task.Wait(Wait), "the service did not register " + registration.Name);
    }

    /// <summary>
    /// Adds under the same lock that Take holds while it searches and removes.
    /// </summary>
    private void Receive<T>() where T : JsonMessage => client.RegisterMessageHandler<T>(message =>
    {
        lock (received)
        {
            received.Add(message);
        }
    });

    public void Dispose() => client.Dispose();

    /// <summary>
    /// The first message of the type that matches, in the order the service sent them.
    /// </summary>
    protected T Next<T>(Func<T, bool>? match = null) where T : JsonMessage => Take(received, match);

    /// <summary>
    /// Takes the first item of the type that matches out of the list, waiting for it to come.
    /// </summary>
    public static T Take<T>(System.Collections.IList received, Func<T, bool>? match = null)
    {
        T? found = default;
        Assert.True(SpinWait.SpinUntil(() =>
        {
            lock (received)
            {
                // OfType keeps list order, so the earliest matching arrival wins; a null match
                // accepts any item of the type.
                found = received.OfType<T>().FirstOrDefault(m => match == null || match(m));
                if (found == null)
                    return false;
                // Removed, so later calls never return the same message twice.
                received.Remove(found);
                return true;
            }
        }, Wait), "no " + typeof(T).Name);
        return found!;
    }

    /// <summary>
    /// Appends one line to the control file in the output's clockwork folder.
    /// </summary>
    protected static void Control(string line) =>
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "clockwork", "PolyBus.control"), line + "\n");

    protected DeviceData Device(string serialNumber)
    {
        client.Send(new GetDeviceList());
        // Single throws unless exactly one listed device has the serial number.
        return Next<DeviceList>().DevicesProperties.Single(d => d.SerialNumber == serialNumber);
    }

    protected DeviceSettingUpdated Update(string deviceId, string name, object? value = null, params BusListSettingsValueCompound[] compound)
    {
        // An empty compound is sent as null. The reply is matched on device id and setting name,
        // so replies for other settings stay queued.
        client.Send(new DeviceSettingUpdateRequested { DeviceId = deviceId, SettingName = name, SettingValue = value, SettingValueCompound = compound.Length > 0 ? compound : null });
        return Next<DeviceSettingUpdated>(e => e.DeviceId == deviceId && e.SettingName == name);
    }
}
