/*
 * Wires the service's firmware update parts into a real host and drives that host through its
 * event bus. Tests publish device, policy, call and battery events, then wait for the events the
 * service answers with. FirmwareUpdateBus owns the host and a temporary folder, and swaps cloud
 * queries for a local product catalog and most waits for zero. RecordedEvents holds one
 * subscription that publishes the test's events and collects the listed answer types in a locked
 * list. Each test builds and disposes its own bus. Some tests also build single parts (battery
 * service, warnings processor, executor) from the bus's services and call them directly.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.DfuExecution;
using LensControlService.DfuExecution.Executor;
using LensControlService.DfuValidation;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The service's firmware parts joined as the start joins them, on a bus the test talks to in
/// place of the devices and the cloud messages.
/// </summary>
public sealed class FirmwareUpdateBus : IDisposable
{
    /// <summary>
    /// A new temporary directory for each bus. It serves as both program data paths in the
    /// configuration below and as the folder the drop-in firmware test writes into.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public IServiceProvider Services => host.Services;
    private readonly IHost host;
    private readonly RecordedEvents events;
    private readonly CancellationTokenSource stop = new();

    public FirmwareUpdateBus()
    {
        // This is a process-wide static, set before the host is built so the services see the
        // plain client context from the start.
        GlobalConstants.ClientContext = ClientContext.VANILLA;
        // The configuration lists this plist under MacRegistryPlistFiles. Its version 1.0.0 is the
        // one the silent desktop update test treats as already installed.
        File.WriteAllText(Path.Combine(Folder, "LensDesktop.plist"), "<plist><dict><key>Version</key><string>1.0.0</string></dict></plist>");
        // The content root is the test output folder, so configuration files come from there. The
        // in-memory values added next are added later and therefore override them.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        // Cloud connectivity is off and the delays are zero or one second, so policy and drop-in
        // reactions happen within the tests' short waits.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Constants:ServiceProgramDataPath"] = Folder,
            ["Constants:DfuProgramDataPath"] = Folder,
            ["Constants:NugetRootPath"] = AppContext.BaseDirectory,
            ["Lens:DisableCloudConnectivity"] = "true",
            ["Lens:ProductCatalogPath"] = Path.Combine(AppContext.BaseDirectory, "ProductCatalog"),
            ["Dfu:WaitForDeviceSettingDataUpdateInSeconds"] = "0",
            ["StandaloneDfu:FireWhenAttached"] = "true",
            ["StandaloneDfu:DevicesReadyForWUSDfuRetryInSeconds"] = "1",
            ["Dfu:SilentUpdateInitialDelayInSeconds"] = "0",
            ["MacRegistryPlistFiles:0"] = Path.Combine(Folder, "LensDesktop.plist"),
        });
        // Product catalog queries and downloads are answered from the local catalog folder instead
        // of the cloud. The remaining registrations are the firmware, policy and desktop update
        // parts under test.
        builder.Services.AddSingleton<IClientContextProvider, ClientContextProvider>()
            .AddSingleton<IEnvironmentProvider, EnvironmentProvider>()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
            .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
            .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>()
            .Configure<LensOptions>(builder.Configuration.GetSection("Lens"))
            .UseConstantsOptions(builder.Configuration)
            .UseEvents()
            .UseProgramDataDatabase()
            .UseObjectDatabase()
            .UseMacSystemDatabase()
            .UseMacDesktopInstaller()
            .UseDfuOptions(builder.Configuration)
            .UseServiceOptions(builder.Configuration)
            .UseSilentAudioOptions(builder.Configuration)
            .UseServiceUpdateOptions(builder.Configuration)
            .UseDfuExecution()
            .UseDevicePolicies()
            .UseWUSDfuExecution();
        host = builder.Build();
        // Saved after Build but before StartAsync, so the value is there once the services run.
        // Policies addressed to "app-1" then target the application itself rather than a device.
        host.Services.GetRequiredService<IKeyValueDatabase>().Save(GlobalConstants.DeviceIdDatabaseKey, "app-1");

        // Only events of these types are recorded. Next or Any on any other type can never see a
        // match. The subscription is made before the host starts.
        events = new RecordedEvents(host.Services.GetRequiredService<IBus>(), typeof(PoliciesUpdatePostponeChanged), typeof(FirmwareUpdateRequestChanged),
            typeof(RemoveAllDfuScheduleRequested), typeof(DfuAutomaticUpdateSettingsChangeRequested), typeof(SilentDfuModeChanged), typeof(DfuStatusChanged),
            typeof(ScheduleDfuRequested), typeof(DeviceSettingValueRequested), typeof(LensDesktopUpdateStatusEvent));
        // The recorder's wait loop is started only after the host's start has finished.
        host.StartAsync().Wait();
        events.Start(stop.Token);
    }

    /// <summary>
    /// Events go out through the test's own subscription, the same one that records the answers.
    /// </summary>
    public void Publish<T>(T e) where T : IEvent => events.Publish(e);

    /// <summary>
    /// A headset on USB, as the devices part reports it.
    /// </summary>
    public static DeviceData Headset(string firmwareVersion = "0.9.7") => new()
    {
        DeviceId = FirmwareUpdateTests.HeadsetLite, LensDeviceId = "SI2H0002", LensProductId = "AC29", Pid = "AC29", Vid = "047F", SerialNumber = "SI2H0002",
        FirmwareVersion = firmwareVersion, State = DeviceState.Online, Attached = true, DeviceType = DeviceType.Headset, DeviceConnectionTypeToHostPc = "USB",
    };

    /// <summary>
    /// Takes from the recorded list through ServiceClientTests.Take. The tests use it as a wait for
    /// the first event of the type that passes the match.
    /// </summary>
    public T Next<T>(Func<T, bool>? match = null) where T : IEvent => events.Next(match);

    /// <summary>
    /// Looks only at what has been recorded so far and does not wait. Callers that need a time
    /// limit wrap it in SpinWait.SpinUntil.
    /// </summary>
    public bool Any<T>(Func<T, bool> match) where T : IEvent => events.Any(match);

    /// <summary>
    /// Clears the recorded events, so later Any and Next calls see only events that arrive after
    /// this point.
    /// </summary>
    public void Forget() => events.Forget();

    /// <summary>
    /// The host is stopped first, then the recorder's loop is cancelled, then the host is disposed.
    /// </summary>
    public void Dispose()
    {
        host.StopAsync().Wait();
        stop.Cancel();
        host.Dispose();
    }
}

/// <summary>
/// The events of the given types that a test's subscription to a bus received.
/// </summary>
public sealed class RecordedEvents
{
    /// <summary>
    /// One subscription per recorder, named "test". Handlers for every type are registered on it in
    /// the constructor, before Start runs its loop.
    /// </summary>
    private readonly ISubscription subscription;
    private readonly List<IEvent> received = [];

    /// <summary>
    /// RegisterBlocking needs a compile-time type argument. So each runtime Type is turned into a
    /// call of the private Receive&lt;T&gt; through reflection, with no arguments passed.
    /// </summary>
    public RecordedEvents(IBus bus, params Type[] types)
    {
        subscription = bus.Subscribe("test");
        foreach (var type in types)
            typeof(RecordedEvents).GetMethod(nameof(Receive), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(type).Invoke(this, null);
    }

    /// <summary>
    /// The handler runs on the subscription's loop while tests read the list from their own thread,
    /// so every access to received takes the same lock.
    /// </summary>
    private void Receive<T>() where T : IEvent => subscription.RegisterBlocking<T>(e =>
    {
        lock (received)
            received.Add(e);
    });

    /// <summary>
    /// The returned task is not kept. The loop runs until the token passed in is cancelled.
    /// </summary>
    public void Start(CancellationToken cancellationToken) => _ = subscription.WaitForEventsAsync(cancellationToken);

    public void Publish<T>(T e) where T : IEvent => subscription.Publish(e);

    public T Next<T>(Func<T, bool>? match = null) where T : IEvent => ServiceClientTests.Take(received, match);

    public bool Any<T>(Func<T, bool> match) where T : IEvent
    {
        lock (received)
            return received.OfType<T>().Any(match);
    }

    public void Forget()
    {
        lock (received)
            received.Clear();
    }
}

// With the in-process cloud hosts, as they set the process's client context.
[Collection("cloud messaging")]
public class FirmwareUpdateBusTests
{
    /// <summary>
    /// A $$ raw string makes {{ }} the interpolation and single braces literal JSON. The policy
    /// body goes inside "policy":{...} and the six closing braces close policy, softwareUpdate,
    /// valnenex, com, input and the root. For example, Policy("app-1", "") yields
    /// ..."archiveUrl":"","policy":{}}}}}}.
    /// </summary>
    private static string Policy(string deviceId, string policy, string archiveUrl = "") =>
        $$"""{"deviceIds":["{{deviceId}}"],"input":{"com":{"valnenex":{"softwareUpdate":{"archiveUrl":"{{archiveUrl}}","policy":{""" + policy + "}}}}}}";

    [Fact]
    public void APolicySetsThePostponesAndTheTargetOrTurnsUpdatesOff()
    {
        using var bus = new FirmwareUpdateBus();
        bus.Publish(new DeviceAttached { Properties = FirmwareUpdateBus.Headset() });

        // The policy is addressed by the lower-case lens device id "si2h0002", and the test
        // expects it to reach the attached headset. The answer carries the headset's DeviceId,
        // with 2 postpones and UseLatest true.
        bus.Publish(new DevicePolicyUpdateReceived { Policy = Policy("si2h0002", """ "useLatest":"true","allowFirmwarePostponeTimes":"2" """, "http://cloud/dfu.zip") });
        var postpones = bus.Next<PoliciesUpdatePostponeChanged>();
        Assert.Equal((FirmwareUpdateTests.HeadsetLite, 2, true), (postpones.DeviceId, postpones.AllowUpdatePostponeTimes, postpones.UseLatest));
        Assert.Equal("http://cloud/dfu.zip", bus.Next<FirmwareUpdateRequestChanged>(e => e.DeviceId == FirmwareUpdateTests.HeadsetLite).ArchiveUrl);

        // useLatest false with no version is expected to remove every schedule and mark updates as
        // off for the device.
        bus.Publish(new DevicePolicyUpdateReceived { Policy = Policy("si2h0002", """ "useLatest":"false" """) });
        Assert.True(bus.Next<RemoveAllDfuScheduleRequested>(e => e.DeviceId == FirmwareUpdateTests.HeadsetLite).DfuDisabledForDevice);
    }

    [Fact]
    public void PolicyBranchesForAnEmptyPolicyAndForTheApplicationItself()
    {
        using var bus = new FirmwareUpdateBus();
        bus.Publish(new DeviceAttached { Properties = FirmwareUpdateBus.Headset() });

        // A policy with an empty body is expected to report -1 postpones.
        bus.Publish(new DevicePolicyUpdateReceived { Policy = Policy("SI2H0002", "") });
        Assert.Equal(-1, bus.Next<PoliciesUpdatePostponeChanged>().AllowUpdatePostponeTimes);

        // For the application the postpone key is allowUpdatePostponeTimes, not
        // allowFirmwarePostponeTimes. The timeFrame is expected to come back as automatic update
        // settings.
        bus.Publish(new DevicePolicyUpdateReceived { Policy = Policy("app-1", """ "useLatest":"true","allowUpdatePostponeTimes":"3","softwareUpgradeAuto":{"timeFrame":{"startTime":"01:00:00","endTime":"02:00:00","checkInterval":"300"}} """) });
        Assert.Equal("01:00:00", bus.Next<DfuAutomaticUpdateSettingsChangeRequested>().StartTime);
        Assert.Equal(3, bus.Next<PoliciesUpdatePostponeChanged>(e => e.DeviceId == "app-1").AllowUpdatePostponeTimes);

        // disableSoftwareUpdate is expected to turn on DisableMTRUpdate in the automatic update
        // settings.
        bus.Publish(new DevicePolicyUpdateReceived { Policy = Policy("app-1", """ "useLatest":"true","disableSoftwareUpdate":"true" """) });
        Assert.True(bus.Next<DfuAutomaticUpdateSettingsChangeRequested>().DisableMTRUpdate);
    }

    [Fact]
    public void ASilentDesktopUpdateReportsItsEndAndIsNotStartedAgainOnceDone()
    {
        using var bus = new FirmwareUpdateBus();
        bus.Publish(new ApplicationDeviceRegistered { ApplicationId = "app-1", Component = "lens-desktop-mac" });
        // After the service's first periodic check, which it makes at its start.
        Thread.Sleep(1000);
        // The policy allows no postpone, and its version is installed already.
        bus.Publish(new PoliciesUpdatePostponeChanged { LensDeviceId = "app-1", AllowUpdatePostponeTimes = 0, UseLatest = false, Version = "1.0.0" });
        // Version 1.0.0 equals the plist's, so an event that ends the update with Success is
        // expected.
        Assert.True(bus.Next<LensDesktopUpdateStatusEvent>(e => !e.UpdateInProgress).Success);
        // On a busy machine that first check can come late and start the same update beside the policy's.
        bus.Forget();

        // The end of a call looks for silent updates again.
        bus.Publish(new InCallUpdated { IsInCall = true });
        bus.Publish(new InCallUpdated { IsInCall = false });
        // SpinUntil returns false when the two seconds pass without a match. So the assertion
        // holds only if no update started again after the call ended.
        Assert.False(SpinWait.SpinUntil(() => bus.Any<LensDesktopUpdateStatusEvent>(e => e.UpdateInProgress), TimeSpan.FromSeconds(2)));
    }

    /// <summary>
    /// The call is reported by the system's call state or by the room's call status.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ASilentPolicyUpdatesTheDeviceOnlyOnceTheCallIsOver(bool fromTheRoom)
    {
        using var bus = new FirmwareUpdateBus();
        void Call(bool inCall)
        {
            if (fromTheRoom)
                bus.Publish(new DeviceCallConnectionStatusChanged { CallStatus = inCall ? "connected" : "stopped", Source = "Microsoft Teams Rooms" });
            else
                bus.Publish(new InCallUpdated { IsInCall = inCall });
        }
        bus.Publish(new DeviceAttached { Properties = FirmwareUpdateBus.Headset() });
        // The battery is reported sufficient first, so only the call can hold the update back.
        bus.Publish(new DfuBatterySufficiencyChanged { DeviceId = FirmwareUpdateTests.HeadsetLite, Sufficient = true });
        Call(true);

        bus.Publish(new DevicePolicyUpdateReceived { Policy = Policy("si2h0002", """ "useLatest":"false","version":"1.0.0","allowFirmwarePostponeTimes":"0" """) });
        // Waits until the policy (fixed version, no postpones) has turned silent device updates
        // on.
        bus.Next<SilentDfuModeChanged>(e => e.SilentDevicesUpdate);
        Thread.Sleep(1000);
        // One second into the call, no schedule may have been made.
        Assert.False(bus.Any<DfuStatusChanged>(e => e.ScheduleStatus == DfuStatus.Scheduled));

        Call(false);
        // Waits for the schedule that the end of the call is expected to cause.
        bus.Next<DfuStatusChanged>(e => e.DeviceId == FirmwareUpdateTests.HeadsetLite && e.ScheduleStatus == DfuStatus.Scheduled);
    }

    [Fact]
    public void AFirmwareFileDroppedIntoTheFolderIsScheduledForTheMatchingDevice()
    {
        using var bus = new FirmwareUpdateBus();
        bus.Publish(new DeviceAttached { Properties = FirmwareUpdateBus.Headset() });
        // The firmware file is written before the metadata that names it, so it already exists
        // when the metadata file appears.
        File.WriteAllText(Path.Combine(bus.Folder, "fw.zip"), "firmware");

        // Pid 44073 is 0xAC29, the headset's Pid, which ties the metadata to the attached headset.
        File.WriteAllText(Path.Combine(bus.Folder, "dfuMetadata1.json"), """{"firmware_file":"fw.zip","version":"1.0.0","pid":44073}""");

        var request = bus.Next<ScheduleDfuRequested>();
        Assert.Equal((DfuExecutionType.CD, Path.Combine(bus.Folder, "fw.zip")), (request.DfuType, request.FirmwareFile));
    }

    [Fact]
    public void TheBatteryIsSufficientFromHalfFullOrWhenChargingOrWithoutABattery()
    {
        using var bus = new FirmwareUpdateBus();
        // Built outside the host and started by hand. Its results are read through a separate
        // "battery" subscription below.
        var battery = new DfuBatteryBackgroundService(Microsoft.Extensions.Logging.Abstractions.NullLogger<DfuBatteryBackgroundService>.Instance, bus.Services.GetRequiredService<IBus>());
        battery.StartAsync(CancellationToken.None).Wait();
        var sufficiency = new List<DfuBatterySufficiencyChanged>();
        using var listener = bus.Services.GetRequiredService<IBus>().Subscribe("battery").RegisterBlocking<DfuBatterySufficiencyChanged>(e => { lock (sufficiency) sufficiency.Add(e); });
        _ = listener.WaitForEventsAsync(CancellationToken.None);

        // A device whose settings metadata lacks the battery setting is expected to count as
        // sufficient.
        bus.Publish(new DeviceSettingsMetadataRead { DeviceId = "camera", SettingsMetadata = [new Setting { Name = "Camera Tracking Mode" }] });
        // The three readings test the boundary at half full (50 passes, 49 fails) and charging at
        // a low level.
        foreach (var (device, level, charging) in new[] { ("headset", 50, false), ("headset", 49, false), ("charging", 20, true) })
            bus.Publish(new DeviceSettingValueRead { DeviceId = device, Setting = new Setting { Name = "Singular Battery Info", ValueCompound = [new() { Name = "Level", ValueInt = level }, new() { Name = "Charging", ValueBool = charging }] } });

        // Four results are expected: one for the camera and one for each of the three readings.
        Assert.True(SpinWait.SpinUntil(() => { lock (sufficiency) return sufficiency.Count == 4; }, TimeSpan.FromSeconds(15)));
        Assert.Contains(sufficiency, e => e.DeviceId == "camera" && e.Sufficient);
        Assert.Equal([true, false], sufficiency.Where(e => e.DeviceId == "headset").Select(e => e.Sufficient));
        Assert.Contains(sufficiency, e => e.DeviceId == "charging" && e.Sufficient);
        battery.StopAsync(CancellationToken.None).Wait();
    }

    [Fact]
    public void TheToolIsChosenByUsbOrBluetoothIdAndGetsTheDevicesArguments()
    {
        using var bus = new FirmwareUpdateBus();
        var helper = bus.Services.GetRequiredService<IDfuSupportedDevicesHelper>();
        // The default headset is on USB with Vid 047F and Pid AC29 and gets btNeoDfu. The
        // lower-case Pid ac28 gets stubDfu. A Bluetooth connection or another Vid gets no tool.
        Assert.Equal("btNeoDfu", helper.QueryDfuExecutorFileNameForDevice(FirmwareUpdateBus.Headset())?.FileName);
        Assert.Equal("stubDfu", helper.QueryDfuExecutorFileNameForDevice(FirmwareUpdateBus.Headset() with { Pid = "ac28" })?.FileName);
        Assert.Null(helper.QueryDfuExecutorFileNameForDevice(FirmwareUpdateBus.Headset() with { DeviceConnectionTypeToHostPc = "Bluetooth" }));
        Assert.Null(helper.QueryDfuExecutorFileNameForDevice(FirmwareUpdateBus.Headset() with { Vid = "0001" }));

        var log = Path.Combine(bus.Folder, "executor.log");
        // The stub tool writes its command line into this file, one line per run. That is how the
        // arguments are checked below.
        System.Environment.SetEnvironmentVariable("STUBDFU_LOG", log);
        var firmware = Path.Combine(bus.Folder, "fw.zip");
        File.WriteAllText(firmware, "firmware");
        int Run(DeviceData device, string language = "", string tool = "stubDfu") => bus.Services.GetRequiredService<IExecutor>().ProcessAsync(new DfuData
        {
            DeviceData = device, FirmwarePath = firmware, LanguageId = language, ExecutorPath = Path.Combine(AppContext.BaseDirectory, "eDfu", tool),
        }).Result;

        Assert.Equal(0, Run(FirmwareUpdateBus.Headset() with { DeviceConnectionTypeToHostPc = "Bluetooth", UsbConnectionBusDeviceId = "", BluetoothAddress = "AA:BB" }, "1033"));
        Assert.Equal(0, Run(FirmwareUpdateBus.Headset() with { DfuProtocol = DeviceDfuProtocol.Recovery, Pid = "AC2A" }));
        // A tool name that does not exist under eDfu is expected to return 1001.
        Assert.Equal(1001, Run(FirmwareUpdateBus.Headset(), tool: "missing"));
        var arguments = File.ReadAllLines(log);
        // Vid 047F and Pid AC29 read as hex are 1151 and 44073. The Bluetooth run adds the
        // language and the Bluetooth address.
        Assert.Equal($"stubDfu -v 1151 -p 44073 -l 1033 -f {firmware} --address AA:BB --ignore_crc --ignore_version_check", arguments[0]);
        // The recovery run is expected to use the serial number and --force, and to pass no Pid
        // even though it is set to AC2A.
        Assert.Equal($"stubDfu -v 1151 -f {firmware} --serial SI2H0002 --force --ignore_crc --ignore_version_check", arguments[1]);
    }

    [Fact]
    public void WarningsTellWhyAnUpdateCannotStartNow()
    {
        using var bus = new FirmwareUpdateBus();
        // Built directly on the bus's supported devices helper. Its checks are called one at a
        // time below.
        var warnings = new DfuAvailabilityWarningsProcessor(Microsoft.Extensions.Logging.Abstractions.NullLogger<DfuAvailabilityWarningsProcessor>.Instance,
            bus.Services.GetRequiredService<IDfuSupportedDevicesHelper>());
        // Runs one check on a fresh list and returns the warnings that check added.
        List<DFUWarning> Check(Action<List<DFUWarning>> check)
        {
            var statuses = new List<DFUWarning>();
            check(statuses);
            return statuses;
        }

        var headset = FirmwareUpdateBus.Headset();
        warnings.AddDeviceToCache(headset);
        warnings.AddDeviceToCache(headset with { DeviceId = "second" });
        // Two devices in the cache make the check report MultipleDevices.
        Assert.Equal([DFUWarning.MultipleDevices], Check(s => warnings.CheckDfuRequirements(headset, s)));
        Assert.Equal([DFUWarning.ShouldBeConnectedViaUSB], Check(s => warnings.CheckDfuRequirements(headset with { DeviceId = "focus", Pid = "127", Vid = "1", DeviceConnectionTypeToHostPc = "Bluetooth" }, s)));

        // The in-call flag passed as false with the headset gives an unknown call status. The
        // camera with true gives DeviceInCall.
        Assert.Equal([DFUWarning.DeviceCallStatusUnknown], Check(s => warnings.CheckDeviceInCall(headset, s, new(), false)));
        Assert.Equal([DFUWarning.DeviceInCall], Check(s => warnings.CheckDeviceInCall(headset with { DeviceType = DeviceType.Camera }, s, new(), true)));
        Assert.Equal([DFUWarning.NotAttached], Check(s => warnings.CheckStatuses(headset with { State = DeviceState.NotPresent }, s)));
        Assert.Equal([DFUWarning.DFUInProgress], Check(s => warnings.CheckStatuses(headset with { State = DeviceState.UpdatingFirmware }, s)));

        var postponed = new System.Collections.Concurrent.ConcurrentDictionary<string, PostponeUpdateData>();
        postponed[headset.DeviceId] = new PostponeUpdateData { AllowedNumberOfPostpones = 2, NumberOfPostpones = 2 };
        // With all allowed postpones used and no end date set, no postpone warning is expected.
        Assert.Empty(Check(s => warnings.ValidatePostponeStatus(headset, s, postponed)));
        postponed[headset.DeviceId].DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(1);
        // An end date an hour ahead makes the same data count as postponed by the user.
        Assert.Equal([DFUWarning.PostponedByUser], Check(s => warnings.ValidatePostponeStatus(headset, s, postponed)));
    }
}
