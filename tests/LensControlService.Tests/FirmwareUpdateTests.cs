/*
 * Starts the whole service with environment variables and files prepared before start, then drives
 * firmware and desktop-app updates over the client socket and control file. Results are checked on
 * bus events and in the logs written by the tools the service launches.
 * RunningFirmwareUpdateService seeds a postpone allowance, RunningFailingStandInsService sets
 * variables that make its tools fail, and RunningRoomService places a room configuration file only
 * while starting. Tests that attach usb-headset-2 detach it again, so the shared fixture keeps its
 * starting devices.
 */
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The service with the cloud stand-in, the firmware tool and installer stand-ins, and headset
/// AC28 allowed two postpones, as a policy left it.
/// </summary>
public sealed class RunningFirmwareUpdateService : RunningCloudService
{
    protected override Dictionary<string, string> Environment => new() { ["Dfu__AwaitForPoliciesMaxLengthInSeconds"] = "1" };

    public override async Task InitializeAsync()
    {
        // The folder is created first and the file is written before the base start, so the
        // service reads PLT_0XAC28_SI2H0001's allowance of two postpones at startup.
        Directory.CreateDirectory(DataPath);
        File.WriteAllText(Path.Combine(DataPath, "PostponeDFUData"), """{"PLT_0XAC28_SI2H0001":{"AllowedNumberOfPostpones":2}}""");
        await base.InitializeAsync();
    }
}

/// <summary>
/// Firmware and desktop-app updates from the service's start, over its client socket.
/// </summary>
[Collection("PolyBus stand-in")]
public class FirmwareUpdateTests : ServiceClientTests, IClassFixture<RunningFirmwareUpdateService>
{
    public const string HeadsetLite = "PLT_0XAC29_SI2H0002";
    private readonly RunningFirmwareUpdateService service;

    public FirmwareUpdateTests(RunningFirmwareUpdateService service) : base(service)
    {
        this.service = service;
    }

    /// <summary>
    /// A new Guid per request lets Status pick this request's events out of the stream.
    /// </summary>
    public static ScheduleDfuRequested Schedule(string deviceId) => new() { Id = Guid.NewGuid(), DeviceId = deviceId, IsTimeToExecuteDfu = true };

    /// <summary>
    /// Waits for this request's next status change that has reached the given state.
    /// </summary>
    private DfuStatusChanged Status(Guid id, DfuStatus status) => Next<DfuStatusChanged>(e => e.DfuRequestId == id && e.ScheduleStatus == status);

    [Fact]
    public void ListsTheFirmwareTheCatalogOffersForADevice()
    {
        Control("attach usb-headset-2");
        Next<DeviceAttached>(e => e.Properties.DeviceId == HeadsetLite);

        client.Send(new GetAvailableDeviceFirmwareRequested { Request = new() { DeviceId = HeadsetLite } });
        var firmware = Next<GetAvailableDeviceFirmwareResponse>().Response;
        Assert.Equal("1.0.0", firmware.NewestFirmwareVersion);
        // Listed in ascending order, so index 1 is the newest, 1.0.0.
        Assert.Equal(["0.9.7.97", "1.0.0"], firmware.FirmwareList.Select(f => f.Version));
        Assert.EndsWith("/files/AC29/1.0.0/dfu.zip", firmware.FirmwareList[1].Url);

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == HeadsetLite);
    }

    [Fact]
    public void TellsWhetherNewerFirmwareCanBeInstalled()
    {
        Control("attach usb-headset-2");
        // Waits for the status that the attach itself raises before asking again.
        var newer = Next<DeviceDFUStatusResponse>(e => e.DeviceId == HeadsetLite && e.Version == "1.0.0");
        Assert.Contains(DFUWarning.Device_Does_Not_Have_Newest_FW, newer.Statuses);
        client.Send(new GetAvailableNewerDFURequest { DeviceId = HeadsetLite });
        Assert.Contains(DFUWarning.NewerFirmwareAvailable, Next<DeviceDFUStatusResponse>(e => e.DeviceId == HeadsetLite && e.Version == "1.0.0").Statuses);

        // Reattaching the camera produces a fresh status for it with a non-empty list.
        Control("detach usb-camera-1");
        Control("attach usb-camera-1");
        Assert.Equal([DFUWarning.DeviceNotSupportedByExecutors], Next<DeviceDFUStatusResponse>(e => e.DeviceId == Camera && e.Statuses.Count > 0).Statuses);

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == HeadsetLite);
    }

    [Fact]
    public void UpdatesTheFirmwareThroughTheToolThatSupportsTheDevice()
    {
        Control("attach usb-headset-2");
        Next<DeviceAttached>(e => e.Properties.DeviceId == HeadsetLite);
        var request = Schedule(HeadsetLite);
        client.Send(request);

        // Expected order: Scheduled, device Preparing, Executing, Starting, download started and
        // finished, progress 100, then Succeeded with return 0.
        Status(request.Id, DfuStatus.Scheduled);
        Next<DeviceUpdated>(e => e.Properties.DeviceId == HeadsetLite && e.Properties.State == DeviceState.Preparing);
        Status(request.Id, DfuStatus.Executing);
        Status(request.Id, DfuStatus.Starting);
        Next<DfuStatusChanged>(e => e.DfuRequestId == request.Id && e.DfuFileDownloadStatus == DownloadStatus.Started);
        Next<DfuStatusChanged>(e => e.DfuRequestId == request.Id && e.DfuFileDownloadStatus == DownloadStatus.Finished);
        Next<DfuStatusChanged>(e => e.DfuRequestId == request.Id && e.Progress == "100");
        Assert.Equal(0, Status(request.Id, DfuStatus.Succeeded).ExecutorReturn);

        // The logged command line must name the downloaded file under a dfu folder and the serial
        // SI2H0002.
        Assert.Matches("-v 1151 -p 44073 -f \\S+/dfu/dfu.zip --silentaudio --serial SI2H0002", File.ReadAllText(service.ExecutorLog));

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == HeadsetLite);
    }

    [Fact]
    public void RefusesAnUpdateOnALowBatteryAndAnUnknownDevice()
    {
        // Level 20 and not charging gives NotEnoughBattery; afterwards 55 and charging are
        // restored, so later updates in the fixture are not refused.
        Control("setting usb-headset-1 Singular Battery Info = [{\"name\":\"Level\",\"value\":20},{\"name\":\"Charging\",\"value\":false}]");
        Next<DeviceSettingValueRead>(e => e.DeviceId == Headset && e.Setting.Name == "Singular Battery Info");
        var request = Schedule(Headset);
        client.Send(request);
        Assert.Equal(DfuFailedToStartEvents.NotEnoughBattery, Status(request.Id, DfuStatus.Failed).FailedToStartStatus);
        Control("setting usb-headset-1 Singular Battery Info = [{\"name\":\"Level\",\"value\":55},{\"name\":\"Charging\",\"value\":true}]");
        Next<DeviceSettingValueRead>(e => e.DeviceId == Headset && e.Setting.Name == "Singular Battery Info");

        // An id that matches no device gives DeviceNotFound.
        request = Schedule("PLT_0X0000_NONE");
        client.Send(request);
        Assert.Equal(DfuFailedToStartEvents.DeviceNotFound, Status(request.Id, DfuStatus.Failed).FailedToStartStatus);
    }

    [Fact]
    public void TheThirdPostponeBeyondThePolicysTwoUpdatesTheDevice()
    {
        // The seeded allowance is two, so the third postpone becomes a ScheduleDfuRequested, which
        // the test then follows to Succeeded.
        for (var postpone = 0; postpone < 3; postpone++)
            client.Send(new PostponeDFURequested { DeviceId = Headset });

        var request = Next<ScheduleDfuRequested>(e => e.DeviceId == Headset);
        Assert.Equal(0, Status(request.Id, DfuStatus.Succeeded).ExecutorReturn);
        // This headset's command line carries -p 44072, unlike the 44073 of usb-headset-2 above.
        Assert.Contains("-v 1151 -p 44072 -f ", File.ReadAllText(service.ExecutorLog));
    }

    [Fact]
    public void ChecksAndInstallsTheDesktopApp()
    {
        // 2.0.0 is offered against the current 1.0.0, and the update warning is raised.
        client.Send(new AvailableSoftwareUpdateCheckRequested { Component = "lens-desktop-mac" });
        var newest = Next<NewestSoftwareVersionRetrieved>();
        Assert.Equal(("2.0.0", "1.0.0"), (newest.AvailableVersion, newest.CurrentVersion));
        Assert.Contains(DFUWarning.DFUWarningAvailable, newest.Statuses);

        client.Send(new SoftwareUpdateExecutionRequested { Component = "lens-desktop-mac", TargetVersion = "2.0.0" });
        Next<SoftwareUpdateExecutionStatusChanged>(e => e.Status == SoftwareUpdateStatus.Downloading);
        Next<SoftwareUpdateExecutionStatusChanged>(e => e.Status == SoftwareUpdateStatus.Installing);
        Assert.True(Next<LensDesktopUpdateStatusEvent>().Success);
        // Three installer lines in order: attach the disk image, open the package on the mounted
        // volume, detach the volume.
        var installers = File.ReadAllLines(service.InstallerLog);
        Assert.StartsWith("hdiutil attach ", installers[0]);
        Assert.Equal("open /Volumes/Lens Desktop 2.0.0/Lens Desktop.pkg", installers[1]);
        Assert.Equal("hdiutil detach /Volumes/Lens Desktop 2.0.0", installers[2]);
    }
}

/// <summary>
/// The service with a firmware tool that fails after asking for a replug, and a disk image with no
/// package in it.
/// </summary>
public sealed class RunningFailingStandInsService : RunningCloudService
{
    /// <summary>
    /// STUBDFU_EXIT "3" is the ExecutorReturn the failing update test expects.
    /// </summary>
    protected override Dictionary<string, string> Environment => new()
    {
        ["STUBDFU_EXIT"] = "3",
        ["STUBDFU_REPLUG"] = "1",
        ["HDIUTIL_NO_PKG"] = "1",
    };
}

[Collection("PolyBus stand-in")]
public class FailingUpdateTests : ServiceClientTests, IClassFixture<RunningFailingStandInsService>
{
    public FailingUpdateTests(RunningFailingStandInsService service) : base(service)
    {
    }

    [Fact]
    public void AToolThatFailsFailsTheUpdateAfterTheReplugRequest()
    {
        Control("attach usb-headset-2");
        Next<DeviceAttached>(e => e.Properties.DeviceId == FirmwareUpdateTests.HeadsetLite);
        var request = FirmwareUpdateTests.Schedule(FirmwareUpdateTests.HeadsetLite);
        client.Send(request);

        Next<DeviceRequestedToBeReplugged>(e => e.RequestId == request.Id);
        // The replug request must come first, then Failed carrying the tool's return of 3.
        Assert.Equal(3, Next<DfuStatusChanged>(e => e.DfuRequestId == request.Id && e.ScheduleStatus == DfuStatus.Failed).ExecutorReturn);

        Control("detach usb-headset-2");
        Next<DeviceDetached>(e => e.Properties.DeviceId == FirmwareUpdateTests.HeadsetLite);
    }

    [Fact]
    public void ADiskImageWithoutAPackageFailsTheInstall()
    {
        client.Send(new SoftwareUpdateExecutionRequested { Component = "lens-desktop-mac", TargetVersion = "2.0.0" });
        // With no package on the disk image, the install ends in Failure with InstallError, and
        // the desktop update reports no success.
        var failure = Next<SoftwareUpdateExecutionStatusChanged>(e => e.Status == SoftwareUpdateStatus.Failure);
        Assert.Equal(SoftwareUpdateErrorReason.InstallError, failure.SoftwareUpdateErrorReason);
        Assert.False(Next<LensDesktopUpdateStatusEvent>().Success);
    }
}

/// <summary>
/// The service as a room system: appsettings-LensRoom.json lies beside it while it starts.
/// </summary>
public sealed class RunningRoomService : RunningCloudService
{
    public override async Task InitializeAsync()
    {
        // Written beside the test binaries before start and deleted in finally whether or not the
        // start succeeds, so other fixtures start without it.
        var roomConfiguration = Path.Combine(AppContext.BaseDirectory, GlobalConstants.LensRoomConfigurationFileName);
        File.WriteAllText(roomConfiguration, "{}");
        try
        {
            await base.InitializeAsync();
        }
        finally
        {
            File.Delete(roomConfiguration);
        }
    }
}

[Collection("PolyBus stand-in")]
public class MaintenanceWindowTests : ServiceClientTests, IClassFixture<RunningRoomService>
{
    private readonly RunningRoomService service;

    public MaintenanceWindowTests(RunningRoomService service) : base(service)
    {
        this.service = service;
    }

    [Fact]
    public void InsideTheWindowTheDevicesAndThenTheServiceItselfAreUpdated()
    {
        // The window spans the whole day, so the time check falls inside it. With DisableMTRUpdate
        // true, only the headset's update is awaited; setting it false then expects the service's
        // own installer to run.
        var window = new DfuAutomaticUpdateSettingsChangeRequested { StartTime = "00:00:00", EndTime = "23:59:59", CheckInterval = "300", DisableMTRUpdate = true };
        client.Send(window);
        Assert.True(Next<DfuAutomaticUpdateSettingsChanged>().DisableMTRUpdate);
        Next<DfuStatusChanged>(e => e.DeviceId == Headset && e.ScheduleStatus == DfuStatus.Succeeded);
        Assert.Contains("-p 44072 -f ", File.ReadAllText(service.ExecutorLog));

        client.Send(window with { DisableMTRUpdate = false });
        Assert.False(Next<DfuAutomaticUpdateSettingsChanged>().DisableMTRUpdate);
        // Polls because the installer log may not exist yet, until it exists and names the msi.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(service.InstallerLog) && File.ReadAllText(service.InstallerLog).Contains("LensControlService-2.0.0.msi"), Wait));
        Assert.StartsWith("powershell.exe -Command Start-Process ", File.ReadAllText(service.InstallerLog));
    }
}
