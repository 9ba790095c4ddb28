/*
 * Drives the running service end to end: each test sends requests through `client` and waits for
 * the matching event, drives the device bus with `Control` commands (attach, detach, setting,
 * update), and reads the action log file to see what the service wrote to the devices. One
 * `RunningService` fixture is shared by every test in the class, so device state carries over
 * between tests. For that reason, each test that attaches usb-headset-2 detaches it again before
 * it ends. The call-lock test is the exception: it builds its own bus and
 * `SettingsStatusesBackgroundService` in this process rather than using the fixture's service.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LensControlService.Devices;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// xUnit never runs test classes of the same collection in parallel, so the control commands and
/// event waits of these classes cannot interleave.
/// </summary>
[Collection("PolyBus stand-in")]
public class DeviceJobsTests : ServiceClientTests, IClassFixture<RunningService>
{
    /// <summary>
    /// The same instance also goes to the base constructor; this class keeps its own reference so
    /// it can read `CloudRequests` in the offline-language test.
    /// </summary>
    private readonly RunningService service;

    public DeviceJobsTests(RunningService service) : base(service)
    {
        this.service = service;
    }

    [Fact]
    public void ListsTheDevices()
    {
        client.Send(new GetDeviceList());
        // Headset SI2H0001 and a camera are attached from the start, so the list holds both
        // without any `Control` command.
        var devices = Next<DeviceList>().DevicesProperties;

        Assert.Contains(devices, d => d.SerialNumber == "SI2H0001" && d.DeviceType == DeviceType.Headset && d.Attached);
        Assert.Contains(devices, d => d.DeviceType == DeviceType.Camera && d.Attached);
    }

    [Fact]
    public void DevicesAttachedAndDetachedByHandAreReportedAndKeptAsHistorical()
    {
        Control("attach usb-headset-2");
        // Excluding SI2H0001 makes the wait skip any report about the first headset and take the
        // one just attached.
        var attached = Next<DeviceAttached>(e => e.Properties.DeviceType == DeviceType.Headset && e.Properties.SerialNumber != "SI2H0001").Properties;

        Control("update usb-headset-2 deviceName \"Renamed headset\"");
        Next<DeviceUpdated>(e => e.Properties.DeviceId == attached.DeviceId);

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == attached.DeviceId);
        // After detaching, the device is still listed, only with `Attached` false; the removal
        // request below is what deletes it.
        Assert.False(Device(attached.SerialNumber).Attached);

        client.Send(new DeviceRemovalRequested { DeviceId = attached.DeviceId });
        Next<DeviceDeleted>(e => e.DeviceId == attached.DeviceId);
        client.Send(new GetDeviceList());
        Assert.DoesNotContain(Next<DeviceList>().DevicesProperties, d => d.DeviceId == attached.DeviceId);

        // Cleanup drops every device that is not attached, so all of the listed devices must be
        // attached.
        client.Send(new DeviceListCleanupRequested());
        Assert.All(Next<DeviceListCleaned>().DevicesProperties, d => Assert.True(d.Attached));
    }

    [Fact]
    public void ReadsAllSettingsOfAHeadsetAndACameraWithTheDerivedOnes()
    {
        client.Send(new DeviceSettingsRequested { DeviceId = Headset });
        var headset = Next<DeviceSettingsRead>(e => e.DeviceId == Headset).Settings.ToDictionary(s => s.Name);
        // `Anti-Startle Combined` is a derived setting, yet it is read back in the same settings
        // list as the real ones.
        Assert.Equal("Standard", headset["Anti-Startle Combined"].ValueEnum);
        Assert.Contains("ANC Mode Advanced", headset.Keys);
        Assert.Contains("Custom Button", headset.Keys);

        client.Send(new DeviceSettingsRequested { DeviceId = Camera });
        var camera = Next<DeviceSettingsRead>(e => e.DeviceId == Camera).Settings.ToDictionary(s => s.Name);
        Assert.Equal("Group Framing", camera["Camera Tracking Mode"].ValueEnum);
        Assert.Contains("Admin Restore Defaults", camera.Keys);

        client.Send(new DeviceSettingValueRequested { DeviceId = Headset, SettingName = "Mute Reminder Time" });
        // Integer settings come back as `long`, so the expected value is written as `15L`.
        Assert.Equal(15L, Next<DeviceSettingValueRead>(e => e.Setting.Name == "Mute Reminder Time").Setting.ValueInt);
    }

    [Fact]
    public void ChangesPlainAndDerivedSettingsAndReportsChangesMadeOnTheDevice()
    {
        // `Update` returns the service's answer; the changed value also arrives afterwards as its
        // own `DeviceSettingValueRead`.
        Assert.True(Update(Headset, "Mute Reminder Volume", "High").Status);
        Assert.Equal("High", Next<DeviceSettingValueRead>(e => e.Setting.Name == "Mute Reminder Volume").Setting.ValueEnum);

        Assert.True(Update(Headset, "Anti-Startle Combined", "Enhanced").Status);
        // Writing the derived setting sets the real `Anti-Startle` on usb-headset-1, as the action
        // log shows.
        Assert.Contains("set usb-headset-1 Anti-Startle = true", File.ReadAllText(ActionLog));

        // A change made on the device itself is reported with no request from the client.
        Control("setting usb-camera-1 Maximum Zoom = 3");
        Assert.Equal(3L, Next<DeviceSettingValueRead>(e => e.DeviceId == Camera && e.Setting.Name == "Maximum Zoom").Setting.ValueInt);

        // A value the device refuses is answered, and the service goes on.
        Assert.False(Update(Headset, "Mute Reminder Volume", "Deafening").Status);
    }

    [Fact]
    public void DerivedSettingsFollowTheirParentsAndWriteTheRealOnes()
    {
        // Turning `Manage All` off disables `Calls` and marks it `Tied`; turning it on again
        // enables `Calls`.
        Assert.True(Update(Headset, "Manage All", false).Status);
        var calls = Next<DeviceSettingValueRead>(e => e.DeviceId == Headset && e.Setting.Name == "Calls").Setting;
        Assert.False(calls.Meta!.Enabled);
        Assert.Contains(SettingStatus.Tied, calls.Meta.Statuses);
        Assert.True(Update(Headset, "Manage All", true).Status);
        Assert.True(Next<DeviceSettingValueRead>(e => e.DeviceId == Headset && e.Setting.Name == "Calls").Setting.Meta!.Enabled);

        // `Mute Reminder Time` is shown only while `Mute Reminder` is time-based; setting it to
        // `Off` hides it.
        Assert.True(Update(Headset, "Mute Reminder", "Off").Status);
        Assert.False(Next<DeviceSettingValueRead>(e => e.Setting.Name == "Mute Reminder Time").Setting.Meta!.Visible);
        Assert.True(Update(Headset, "Mute Reminder", "Time-Based").Status);
        Assert.True(Next<DeviceSettingValueRead>(e => e.Setting.Name == "Mute Reminder Time").Setting.Meta!.Visible);

        // Tracking turned off shows its mode off; turned on again, once the camera has turned it off, the mode comes back.
        string TrackingMode() => Next<DeviceSettingValueRead>(e => e.DeviceId == Camera && e.Setting.Name == "Camera Tracking Mode").Setting.Value!.ToString()!;
        // Order matters here: the mode reads `Off` as soon as tracking is disabled, before the
        // camera confirms it. When tracking is enabled again, the mode returns to `Group Framing`,
        // its value before disabling, even though the camera had reported `Off` in between.
        Assert.True(Update(Camera, "Tracking Enabled", false).Status);
        Assert.Equal("Off", TrackingMode());
        Control("setting usb-camera-1 Camera Tracking Mode = Off");
        Assert.Equal("Off", TrackingMode());
        Assert.True(Update(Camera, "Tracking Enabled", true).Status);
        Assert.Equal("Group Framing", TrackingMode());
        Control("setting usb-camera-1 Camera Tracking Mode = Group Framing");
        Assert.Equal("Group Framing", TrackingMode());

        // A headset whose ANC has two values shows it as a switch, which writes the mode and the active state.
        Control("attach usb-headset-2");
        // The new headset's device id is picked out by its bus id, usb-headset-2.
        var lite = Next<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == "usb-headset-2").Properties.DeviceId;
        // A single boolean update writes two real settings on usb-headset-2: the ANC mode and the
        // transparency state.
        Assert.True(Update(lite, "ANC Mode Bool", true).Status);
        var actions = File.ReadAllText(ActionLog);
        Assert.Contains("set usb-headset-2 ANC Mode = \"Standard\"", actions);
        Assert.Contains("set usb-headset-2 ANC Transparency State = \"Anc Mode Active\"", actions);
        Control("detach usb-headset-2");
        // The test waits for the detach event so that the next test starts with usb-headset-2
        // gone.
        Next<DeviceDetached>(e => e.Properties.DeviceId == lite);
    }

    [Fact]
    public void InstallsCreatesAndDeletesCertificates()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var key = RSA.Create(2048);
        // A self-signed certificate valid for one day is enough here; the PFX export uses the
        // password `secret`, which the second install passes and the third install replaces with a
        // wrong one.
        using var certificate = new CertificateRequest("CN=room", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        File.WriteAllText(Path.Combine(folder, "room.crt"), certificate.ExportCertificatePem());
        File.WriteAllBytes(Path.Combine(folder, "room.pfx"), certificate.Export(X509ContentType.Pfx, "secret"));

        Assert.True(Update(Headset, "Install Cert", null, new BusListSettingsValueCompound { Name = "ProvisionCert", Type = "binary", Value = Path.Combine(folder, "room.crt") }).Status);
        Assert.True(Update(Headset, "Install Cert", null, new BusListSettingsValueCompound { Name = "ProvisionCert", Type = "binary", Value = Path.Combine(folder, "room.pfx") },
            new BusListSettingsValueCompound { Name = "Password", Type = "string", Value = "secret" }).Status);
        // A PFX sent with the wrong password is refused with a false status.
        Assert.False(Update(Headset, "Install Cert", null, new BusListSettingsValueCompound { Name = "ProvisionCert", Type = "binary", Value = Path.Combine(folder, "room.pfx") },
            new BusListSettingsValueCompound { Name = "Password", Type = "string", Value = "wrong" }).Status);
        var actions = File.ReadAllText(ActionLog);
        // The PEM certificate is written to the device's `Certificate` setting, and the PFX to
        // `Provision Client Cert`.
        Assert.Contains("set usb-headset-1 Certificate = \"-----BEGIN CERTIFICATE-----", actions);
        Assert.Contains("set usb-headset-1 Provision Client Cert = ", actions);

        var csr = Path.Combine(folder, "room.csr");
        // `Create Cert` writes a certificate request file to the given path, and the common name
        // can be found in it.
        Assert.True(Update(Headset, "Create Cert", null, new BusListSettingsValueCompound { Name = "FilePath", ValueString = csr },
            new BusListSettingsValueCompound { Name = "Common Name", Type = "string", Value = "room", ValueString = "room" }).Status);
        Assert.Contains("room", File.ReadAllText(csr));

        Assert.True(Update(Headset, "Delete Cert", "ProvisionCert").Status);
        Assert.Contains("set usb-headset-1 CA Delete CA Type", File.ReadAllText(ActionLog));
    }

    [Fact]
    public void ChangesThePasswordRestoresDefaultsRestartsAndResets()
    {
        // The first change passes an empty old password; the second passes `n3w` as the old one,
        // so these two updates must run in this order.
        Assert.True(Update(Headset, "Change Device Password", null, new BusListSettingsValueCompound { Name = "Old password", Type = "string", Value = "" },
            new BusListSettingsValueCompound { Name = "New password", Type = "string", Value = "n3w" }).Status);
        Assert.True(Next<DevicePasswordChangedReceived>(e => e.DeviceId == Headset).Status);
        Assert.True(Update(Headset, "Change Device Password", null, new BusListSettingsValueCompound { Name = "Old password", Type = "string", Value = "n3w" },
            new BusListSettingsValueCompound { Name = "New password", Type = "string", Value = "n4w" }, new BusListSettingsValueCompound { Name = "weakPassword", Type = "boolean", Value = false }).Status);
        // `Last` picks the line of the second change, the one with `weakPassword` false, because
        // earlier writes of the same setting may also be in the log.
        Assert.EndsWith("Simple Password Value = false", File.ReadAllLines(ActionLog).Last(l => l.Contains("Simple Password Value")));

        Assert.True(Update(Camera, "Admin Restore Defaults", true).Status);
        Assert.True(Update(Camera, "Restart Device", true).Status);
        // No answer is awaited for reboot or reset. The reset is sent last, so the log is polled
        // for it before the other action lines are checked.
        client.Send(new DeviceRebootRequested { DeviceId = Headset });
        client.Send(new DeviceResetRequested { DeviceId = Headset });
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(ActionLog).Contains("reset usb-headset-1"), Wait));
        var actions = File.ReadAllText(ActionLog);
        Assert.Contains("set usb-camera-1 Factory Reset = true", actions);
        Assert.Contains("restart usb-camera-1", actions);
        Assert.Contains("restart usb-headset-1", actions);
    }

    [Fact]
    public void OfflineLanguagesComeFromTheLocalCatalogDevicesKeepTheirNamesAndTheCloudIsNotAsked()
    {
        // German is in the local catalog and is accepted; Thai is not, and its update fails.
        Assert.True(Update(Headset, "Language Selection", "German").Status);
        Assert.False(Update(Headset, "Language Selection", "Thai").Status);
        Assert.Equal("Stand-in USB Headset", Device("SI2H0001").ProductName);
        // No request at all reaches the cloud during this fixture's run.
        Assert.Empty(service.CloudRequests.Requests);
    }

    [Fact]
    public void SettingsAreLockedDuringAFirmwareUpdate()
    {
        Control("attach usb-headset-2");
        var attached = Next<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == "usb-headset-2").Properties;

        // A DFU status of `LockedByFWUpgrade` is turned into a device status, and it disables
        // `Calls`. An empty status list afterwards clears it.
        client.Send(new DeviceDFUStatusResponse { DeviceId = attached.DeviceId, Statuses = [DFUWarning.LockedByFWUpgrade] });
        Assert.Contains(SettingStatus.LockedByFWUpgrade, Next<DeviceStatusUpdate>(e => e.DeviceId == attached.DeviceId).Statuses);
        client.Send(new DeviceSettingValueRequested { DeviceId = attached.DeviceId, SettingName = "Calls" });
        Assert.False(Next<DeviceSettingValueRead>(e => e.DeviceId == attached.DeviceId && e.Setting.Name == "Calls").Setting.Meta!.Enabled);

        client.Send(new DeviceDFUStatusResponse { DeviceId = attached.DeviceId, Statuses = [] });
        Assert.Empty(Next<DeviceStatusUpdate>(e => e.DeviceId == attached.DeviceId).Statuses);
        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == attached.DeviceId);
    }

    [Fact]
    public void LibraryLogSettingsThePrimaryDeviceAndHarmlessErrors()
    {
        // The log path and level set here are read back unchanged.
        client.Send(new DeviceLibrarySetLogRequested { Path = "/tmp/standin-device-library.log", LogLevel = 5 });
        client.Send(new DeviceLibraryLogRequested());
        var log = Next<DeviceLibraryLogRetrieved>();
        Assert.Equal(("/tmp/standin-device-library.log", 5), (log.Path, log.LogLevel));

        client.Send(new SetPrimaryDeviceRequested { DeviceId = Headset });
        // Setting the primary device shows up in the action log as a `primary` action.
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(ActionLog).Contains("primary usb-headset-1"), Wait));

        // An unknown device and an unknown setting are each answered with `ErrorOccurred`. The
        // list request that follows shows the service keeps answering afterwards.
        client.Send(new DeviceSettingValueRequested { DeviceId = "NO_SUCH_DEVICE", SettingName = "Calls" });
        Assert.Contains("Device does not exist", Next<ErrorOccurred>().Message);
        client.Send(new DeviceSettingValueRequested { DeviceId = Headset, SettingName = "No Such Setting" });
        Assert.Contains("No Such Setting", Next<ErrorOccurred>().Message);
        client.Send(new GetDeviceList());
        Assert.NotEmpty(Next<DeviceList>().DevicesProperties);
    }

    [Fact]
    public async Task AllSettingsOfTheDevicesAreLockedDuringACall()
    {
        // This test uses its own bus and service, without the fixture, so the call statuses can be
        // seen alone.
        var bus = new ServiceCollection().AddLogging().UseEvents().BuildServiceProvider().GetRequiredService<IBus>();
        using var service = new SettingsStatusesBackgroundService(NullLogger<SettingsStatusesBackgroundService>.Instance, bus);
        var updates = new BlockingCollection<DeviceStatusUpdate>();
        // The listener is subscribed and waiting before the service starts, so no status update
        // can be missed. It keeps waiting until `stop` is cancelled at the end.
        using var listener = bus.Subscribe("listener").RegisterBlocking<DeviceStatusUpdate>(updates.Add);
        using var stop = new CancellationTokenSource();
        _ = listener.WaitForEventsAsync(stop.Token);
        using var publisher = bus.Subscribe("publisher");
        await service.StartAsync(CancellationToken.None);

        // Device A is attached before the call starts, so it is the device whose settings get the
        // call status.
        publisher.Publish(new DeviceAttached { Properties = new DeviceData { DeviceId = "A" } });
        publisher.Publish(new InCallUpdated { IsInCall = true });
        Assert.True(updates.TryTake(out var locked, Wait));
        Assert.Equal("A", locked.DeviceId);
        Assert.Equal([SettingStatus.WarningOnDialogBox], locked.Statuses);
        // The repeated in-call event must not send a second update: otherwise the next update
        // taken would still carry the lock, and its statuses would not be empty.
        publisher.Publish(new InCallUpdated { IsInCall = true });
        publisher.Publish(new InCallUpdated { IsInCall = false });
        Assert.True(updates.TryTake(out var unlocked, Wait));
        Assert.Empty(unlocked.Statuses);
        await service.StopAsync(CancellationToken.None);
        stop.Cancel();
    }

    [Fact]
    public void PrimaryDeviceIsSetOnTheDeviceAndReportedWithItsPath()
    {
        Control("attach usb-headset-2");
        var lite = Next<DeviceAttached>(e => e.Properties.PrimaryConnectionBusDeviceId == "usb-headset-2").Properties.DeviceId;

        client.Send(new SetPrimaryDeviceRequested { DeviceId = lite });
        // The primary device is reported with its id and with the bus path of the headset it was
        // set on.
        Assert.Equal(new CallControlPrimaryDevice { Id = lite, Path = "usb-headset-2" }, Next<NewPrimaryDeviceSet>().Data);
        client.Send(new GetPrimaryDeviceRequested());
        Assert.Equal(lite, Next<NewPrimaryDeviceSet>().Data.Id);

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == lite);
    }

    [Fact]
    public void SoftphonesAreRegisteredAndTheirStatusIsAnsweredOnlyForRegisteredOnes()
    {
        const string zoom = "11111111-1111-1111-1111-111111111111";
        // A newly registered softphone comes back enabled.
        client.Send(new RegisterSoftphones { Softphones = [new() { Id = zoom, DisplayName = "Zoom" }] });
        Assert.Equal([new SoftphoneData { Id = zoom, DisplayName = "Zoom", Enabled = true }], Next<SoftphonesRegistered>().Softphones);

        // An unknown softphone is only logged, so the next answer is the registered one's.
        client.Send(new SoftphoneStatus { Id = "22222222-2222-2222-2222-222222222222", Enabled = true });
        client.Send(new SoftphoneStatus { Id = zoom, Enabled = true, Connected = true });
        var control = Next<SoftphoneControl>();
        Assert.Equal((zoom, true), (control.Id, control.Enabled));

        // The status keeps the name the softphone registered with.
        client.Send(new RegisterSoftphones());
        Assert.Equal([new SoftphoneData { Id = zoom, DisplayName = "Zoom", Enabled = true, Connected = true }], Next<SoftphonesRegistered>().Softphones);
    }
}
