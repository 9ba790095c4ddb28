/*
 * Runs the cloud messaging host inside the test process and checks call records, reading batches,
 * the acoustic reporting policy and the in-call flag through events recorded from its bus.
 * CallEventsService sets a one-second batch interval only while the host starts. Each
 * CallEventsTests instance records a fixed list of event types from its constructor until Dispose
 * cancels the recording. Input reaches the service in two ways: lines appended to its control
 * file, and messages sent over a JsonSocketClient that reads the service's data folder. Tests wait
 * for events in arrival order with Next and use Any to check that an event never came.
 */
using System.Text.Json;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The cloud host as the start composes it, with call readings batched every second.
/// </summary>
public sealed class CallEventsService : CloudMessagingService, IAsyncLifetime
{
    /// <summary>
    /// The double-underscore form is how environment configuration names a nested key. One second
    /// lets a batch of readings arrive within a test's wait.
    /// </summary>
    private const string BatchInterval = "CallEvents__AcousticEventsBatchSendingInterval";
    /// <summary>
    /// The fixture outlives the test instances, so this flag lets the extra devices be attached
    /// once per fixture rather than once per test.
    /// </summary>
    public bool DevicesAttached { get; set; }

    async Task IAsyncLifetime.InitializeAsync()
    {
        Environment.SetEnvironmentVariable(BatchInterval, "00:00:01");
        await InitializeAsync();
        // The variable is process-wide, so it is cleared once the host has started; hosts built
        // later in this process then do not see it.
        Environment.SetEnvironmentVariable(BatchInterval, null);
    }
}

/// <summary>
/// Call records, reading batches and the acoustic reporting policy (004) and the in-call flag (031),
/// watched on the bus; the device stand-in and the service socket raise what they handle. The second
/// headset, a dongle and the headset behind it are attached after the start, as enumerated devices
/// raise no DeviceAttached.
/// </summary>
[Collection("cloud messaging")]
public class CallEventsTests : IClassFixture<CallEventsService>, IDisposable
{
    private readonly CallEventsService service;
    private readonly RecordedEvents events;
    private readonly CancellationTokenSource stop = new();

    public CallEventsTests(CallEventsService service)
    {
        this.service = service;
        events = new RecordedEvents(service.Services.GetRequiredService<IBus>(), typeof(DeviceAttached), typeof(CallConnectionProcessed), typeof(CallCdrInfoProcessed),
            typeof(AcousticIncidentEventBatch), typeof(TwaEventBatch), typeof(AERSSettingsReceived), typeof(DeviceSettingUpdateRequested), typeof(ApplicationSettingsUpdated), typeof(InCallUpdated));
        // Recording starts before the attach commands below, so their DeviceAttached events are
        // caught.
        events.Start(stop.Token);
        // Every test gets a new instance but the same fixture; only the first instance writes the
        // attach commands.
        if (!service.DevicesAttached)
        {
            // Both devices are written in one append. The two Next calls wait for each device by
            // its bus id, and bt-headset-1 is written only after usb-dongle-1 has been seen.
            Control("attach usb-headset-2\nattach usb-dongle-1");
            events.Next<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == "usb-headset-2");
            events.Next<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == "usb-dongle-1");
            Control("attach bt-headset-1");
            events.Next<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == "bt-headset-1");
            service.DevicesAttached = true;
        }
    }

    /// <summary>
    /// Only this instance's recording ends; the fixture's host keeps running for the next test.
    /// </summary>
    public void Dispose() => stop.Cancel();

    /// <summary>
    /// The trailing newline ends the last line, so commands joined with \n are read as separate
    /// lines.
    /// </summary>
    private void Control(string lines) => File.AppendAllText(service.ControlFile, lines + "\n");

    /// <summary>
    /// Returns a connected client or fails the test after 15 s; the caller owns the client and
    /// disposes it.
    /// </summary>
    private JsonSocketClient Client()
    {
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance,
            Options.Create(new ConstantsOptions { ServiceProgramDataPath = Path.Combine(service.Folder, "data") }));
        var client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, database, new EncryptionService());
        var connected = new ManualResetEventSlim();
        // The handler is subscribed before Start, so a connection made during Start still sets the
        // event.
        client.Connected += connected.Set;
        client.Start();
        Assert.True(connected.Wait(TimeSpan.FromSeconds(15)));
        return client;
    }

    [Fact]
    public void CallStatesOfAnAttachedHeadsetBecomeCallRecordsAndAnUnattachedPathIsDropped()
    {
        // The client is disposed as soon as the message is sent, and the result is then awaited on
        // the bus.
        using (var client = Client())
            client.Send(new CallEvent { CallEventInfo = new CallEventInfo { CallId = "call-1", DeviceId = "usb-headset-2", Name = CallStateName.Connected, Source = "Zoom" } });
        var connected = events.Next<CallConnectionProcessed>(e => e.CallId == "call-1");
        // usb-headset-2 reports under the id SI2H0002, the same serial seen in PLT_0XAC29_SI2H0002
        // below.
        Assert.Equal(("SI2H0002", "connected", "Zoom"), (connected.LensDeviceId, connected.CallStatus, connected.Source));

        // A held call counts as started.
        Control("callcontrol CallStateUpdated {\"deviceId\":\"usb-nothing\",\"callId\":\"call-0\",\"name\":4}\n" +
                "callcontrol CallStateUpdated {\"deviceId\":\"usb-headset-2\",\"callId\":\"call-1\",\"name\":6}\n" +
                "callcontrol CallStateUpdated {\"deviceId\":\"usb-headset-2\",\"callId\":\"call-1\",\"name\":5,\"duration\":60000}");
        // usb-nothing was never attached, so only call-1 is traced: first a "started" status, then
        // a 60000 ms record named "stopped", then a "stopped" status.
        Assert.Equal("started", events.Next<CallConnectionProcessed>(e => e.CallId == "call-1").CallStatus);
        var record = events.Next<CallCdrInfoProcessed>();
        Assert.Equal(("SI2H0002", "call-1", "stopped", 60000), (record.LensDeviceId, record.CallId, record.Name, record.CallDurationMs));
        Assert.Equal("stopped", events.Next<CallConnectionProcessed>(e => e.CallId == "call-1").CallStatus);
        Assert.False(events.Any<CallConnectionProcessed>(e => e.CallId == "call-0"));
    }

    [Fact]
    public void ReadingsGoOutInOneBatchPerDeviceAndADongleReportsAsItsHeadset()
    {
        // Two incidents for the same headset and call, and one TWA reading through the dongle, all
        // inside one batch interval.
        Control("callcontrol AcousticIncident {\"devicePath\":\"usb-headset-2\",\"callId\":\"call-2\",\"activeLimiters\":5,\"duration\":120}\n" +
                "callcontrol AcousticIncident {\"devicePath\":\"usb-headset-2\",\"callId\":\"call-2\",\"activeLimiters\":0}\n" +
                "callcontrol TwaEvent {\"devicePath\":\"usb-dongle-1\",\"callId\":\"call-3\",\"twaDuration\":3600}");
        var batch = events.Next<AcousticIncidentEventBatch>(e => e.LensDeviceId == "SI2H0002");
        // Incidents keep their order in the batch: activeLimiters 5 comes out as the two names
        // shown, and 0 comes out as an empty list.
        Assert.Equal([["G616", "Anti-Startle Duration"], []], batch.BatchedData.Select(i => i.ActiveLimiters.ToArray()));
        // The dongle's reading is batched under SI2B0001, and its twaDuration of 3600 is carried
        // as Duration.
        Assert.Equal(3600, events.Next<TwaEventBatch>(e => e.LensDeviceId == "SI2B0001").BatchedData.Single().Duration);
    }

    [Fact]
    public void APolicyForThisApplicationSetsAcousticReportingOnEachDeviceAndOnesForOthersDoNothing()
    {
        // Builds a policy whose deviceIds holds the one id given, with the flag under
        // input.com.valnenex.audio.report_acoustic_events.
        static string Policy(string id, bool report) =>
            JsonSerializer.Serialize(new { deviceIds = new[] { id }, input = new { com = new { valnenex = new { audio = new { report_acoustic_events = report } } } } });
        service.Publish(new DevicePolicyUpdateReceived { Policy = Policy("other-app", false) });
        // The application id is sent in upper case, and the test still expects this policy to
        // apply.
        service.Publish(new DevicePolicyUpdateReceived { Policy = Policy(CloudMessagingService.ApplicationId.ToUpper(), true) });

        var aers = events.Next<AERSSettingsReceived>(e => e.DevicePath == "usb-headset-2");
        Assert.Equal(["TWAReporting=true", "AcousticIncidentReporting=true"], aers.Settings.Select(s => s.Name + "=" + s.Value));
        // Both updates are taken in arrival order, so the assertion also fixes the order: incident
        // mode first, then TWA mode.
        var settings = new[] { events.Next<DeviceSettingUpdateRequested>(e => e.DeviceId == "PLT_0XAC29_SI2H0002"), events.Next<DeviceSettingUpdateRequested>(e => e.DeviceId == "PLT_0XAC29_SI2H0002") };
        Assert.Equal(["AAL Acoustic Incident Reporting Mode=true", "AAL TWA Reporting Mode=true"], settings.Select(e => e.SettingName + "=" + e.SettingValue));
        Assert.True(events.Next<ApplicationSettingsUpdated>(e => e.ReportAcousticEvents != null).ReportAcousticEvents);
        Assert.True(SpinWait.SpinUntil(() => service.ActionLog.Contains("aers {\"deviceId\":\"usb-headset-2\""), TimeSpan.FromSeconds(15)));
        // The other application's policy carried false, so no false value may appear in any
        // recorded setting or application update.
        Assert.False(events.Any<AERSSettingsReceived>(e => e.Settings.Any(s => s.Value == "false")));
        Assert.False(events.Any<ApplicationSettingsUpdated>(e => e.ReportAcousticEvents == false));
    }

    [Fact]
    public void AnySourceInACallSetsTheInCallFlagAndAllThreeIdleClearIt()
    {
        // Trace: headset Active gives true. Camera true, then headset Idle, gives true twice,
        // since the camera is still in a call. Socket true gives true. Camera false still gives
        // true, since the socket is in a call. Socket false gives false, with all three idle.
        Control("setting usb-headset-1 Headset Call Status = [[{\"name\":\"State\",\"value\":\"Active\"}]]");
        Assert.True(events.Next<InCallUpdated>().IsInCall);
        Control("setting usb-camera-1 Call Status Check InCall = true\nsetting usb-headset-1 Headset Call Status = [[{\"name\":\"State\",\"value\":\"Idle\"}]]");
        Assert.True(events.Next<InCallUpdated>().IsInCall);
        Assert.True(events.Next<InCallUpdated>().IsInCall);
        using var client = Client();
        client.Send(new InCall { IsInCall = true });
        Assert.True(events.Next<InCallUpdated>().IsInCall);
        Control("setting usb-camera-1 Call Status Check InCall = false");
        Assert.True(events.Next<InCallUpdated>().IsInCall);
        client.Send(new InCall { IsInCall = false });
        Assert.False(events.Next<InCallUpdated>().IsInCall);
    }

    [Fact]
    public void TheDevicesInCallSettingCountsOnlyWhenItChanges()
    {
        // The second, equal true raises no event, so the next two events are true and then false.
        Control("setting usb-camera-1 Call Status Check InCall = true\nsetting usb-camera-1 Call Status Check InCall = true\nsetting usb-camera-1 Call Status Check InCall = false");
        Assert.True(events.Next<InCallUpdated>().IsInCall);
        Assert.False(events.Next<InCallUpdated>().IsInCall);
    }
}
