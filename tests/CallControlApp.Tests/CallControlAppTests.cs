using System.Diagnostics;
using System.Runtime.InteropServices;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Tests;
using Xunit;

namespace CallControlApp.Tests;

/// <summary>
/// The tray from its start under Mono on a virtual X server, beside the service from its start on
/// the stand-in device library. The softphones are processes of their names; the headset SDK, the
/// Zoom SDK library, the system calls and Core Audio are the stand-ins beside the tray (README),
/// driven through their control files and read in their action logs.
/// </summary>
public class CallControlAppTests : ServiceClientTests, IClassFixture<RunningService>, IDisposable
{
    /// <summary>
    /// The test build's configuration folder is reused for the tray's net48 build. For example, a
    /// BaseDirectory of .../tests/CallControlApp.Tests/bin/Debug/&lt;tfm&gt;/ yields "Debug", and
    /// the five ".." steps climb back to the folder that holds tests, giving
    /// CallControlApp/bin/Debug/net48.
    /// </summary>
    private static readonly string TrayDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../CallControlApp/bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!, "net48"));
    // Where the tray reads the service's port under Mono (CommonApplicationData is /usr/share).
    private const string PortFile = "/usr/share/Valnenex/Lens Control Service/SocketPortNumber";
    /// <summary>
    /// Plugin ids of the two softphones, as they appear in SoftphonesRegistered and
    /// SoftphoneControl.
    /// </summary>
    private const string Zoom = "f2aa7fc1-05e4-4590-86b4-210e72844f8f";
    private const string Teams = "7d4b178e-a486-41af-91db-512a743698b4";
    private const string UsbEndpoint = "{0.0.1.00000000}.{5b1c7e0a-3f2d-4c6b-9a41-0d8e2f6a1001}";
    private const string SelectUsbHeadset = "SelectDevice \"Headset Microphone (Stand-in USB Headset)\" {5b1c7e0a-3f2d-4c6b-9a41-0d8e2f6a1001}";
    private readonly RunningService service;
    private readonly Process tray;
    /// <summary>
    /// Written from the tray's output event thread and read by the polling helpers, so every access
    /// takes its lock.
    /// </summary>
    private readonly List<string> output = [];
    /// <summary>
    /// Each process started by StartSoftphone, so Dispose can kill it.
    /// </summary>
    private readonly List<Process> softphones = [];

    public CallControlAppTests(RunningService service) : base(service)
    {
        this.service = service;
        // Done before the tray starts, so it finds the current port on its first connect.
        SharePortFile();
        // Leaves only this test's actions in the logs, so Acted cannot match a line left by an
        // earlier test.
        foreach (var log in Directory.GetFiles(TrayDirectory, "*.actions.log"))
            File.Delete(log);
        // xvfb-run's -a picks a free display number, so the tray gets an X server without clashing
        // with another one.
        tray = Process.Start(new ProcessStartInfo("xvfb-run", "-a mono CallControlApp.exe") { WorkingDirectory = TrayDirectory, RedirectStandardOutput = true, RedirectStandardError = true })!;
        tray.OutputDataReceived += (_, e) =>
        {
            // The null Data that marks the end of the stream is stored as an empty line.
            lock (output)
                output.Add(e.Data ?? string.Empty);
        };
        tray.BeginOutputReadLine();
        // Standard error is drained in the background so the tray never blocks on a full pipe. Its
        // text is used only in the failure message if the tray exits early.
        var errors = tray.StandardError.ReadToEndAsync();
        // Mono's first start is slow on a busy machine.
        Assert.True(SpinWait.SpinUntil(() => Lines("Send list of loaded plugins").Count > 0 || tray.HasExited, TimeSpan.FromSeconds(90)) && !tray.HasExited,
            "the tray did not register: " + (tray.HasExited ? errors.Result : "no answer"));
    }

    [Fact]
    public void AtStartTheTrayRegistersAndReportsItsSoftphones()
    {
        // The service logs which events the new client subscribed to.
        ServiceLogged("registered for ClientRegistered, DeviceList, DeviceUpdated, DeviceAttached, DeviceDetached, SoftphonesRegistered, SoftphoneControl");
        // The service keeps what other tests registered.
        var registered = Next<SoftphonesRegistered>().Softphones.Select(s => (s.Id, s.DisplayName, s.Enabled)).ToList();
        Assert.Contains((Zoom, "Zoom", true), registered);
        Assert.Contains((Teams, "Microsoft Teams", true), registered);
        Logged("Received Device List Message");
        // The tray sends one SoftphoneControl per enabled plugin it reports.
        Next<SoftphoneControl>(c => c.Id == Zoom && c.Enabled);
        Next<SoftphoneControl>(c => c.Id == Teams && c.Enabled);
    }

    [Fact]
    public async Task WhenTheServiceComesBackTheTrayRegistersAgain()
    {
        // The service may come back on another port, so the port file is shared again, and a
        // second "Connected to " line shows the tray reconnected.
        await service.RestartAsync();
        SharePortFile();
        Assert.True(SpinWait.SpinUntil(() => Lines("Connected to ").Count >= 2, Wait));
        ServiceLogged("registered for ClientRegistered, DeviceList");
    }

    [Fact]
    public void TheZoomProcessLoadsThePluginAndItsEndUnloadsIt()
    {
        var zoom = StartSoftphone("Zoom");
        Acted("ZoomClientSdk", "RegisterMsg 0x2 -> 1");
        Softphone(s => s.Id == Zoom && s.Enabled && s.Connected);

        // Killing the process stands for Zoom quitting, which unloads the plugin and clears
        // Connected on the service's entry.
        zoom.Kill();
        Acted("ZoomClientSdk", "DestroySdkChannel");
        Softphone(s => s.Id == Zoom && s.Enabled && !s.Connected);
    }

    [Fact]
    public void SoftphoneControlUnloadsAndReloadsThePlugin()
    {
        StartSoftphone("Zoom");
        // Once the tray's own report is in, the service's answers only repeat what it asked for.
        Softphone(s => s.Id == Zoom && s.Connected);
        // The service passes the disabled state to the tray, which unloads the plugin.
        client.Send(new SoftphoneStatus { Id = Zoom, Enabled = false, Connected = true });
        Acted("ZoomClientSdk", "DestroySdkChannel");
        Softphone(s => s.Id == Zoom && !s.Enabled && !s.Connected);

        client.Send(new SoftphoneStatus { Id = Zoom, Enabled = true });
        // A split on a word found twice gives three pieces, so this waits for a second
        // RegisterMsg, meaning the plugin was loaded again.
        Assert.True(SpinWait.SpinUntil(() => ActionLog("ZoomClientSdk").Split("RegisterMsg").Length >= 3, Wait), "no second load");
        Softphone(s => s.Id == Zoom && s.Enabled && s.Connected);
    }

    [Fact]
    public void SoftphoneEntriesTheTrayDoesNotKnowAreLeftAlone()
    {
        // One id is not a GUID and the other is a GUID with no plugin configuration, so the tray
        // logs a different message for each.
        client.Send(new RegisterSoftphones { Softphones = [new() { Id = "zoom-classic", DisplayName = "Old" }, new() { Id = Guid.Empty.ToString(), DisplayName = "Other" }] });
        Logged("Plugin id not a GUID");
        Logged("Failed to find plugin configuration for plugin " + Guid.Empty);
        // Enabling a plugin that is enabled changes nothing.
        Logged("Plugin " + Zoom + " enabled state is not changed");
    }

    [Fact]
    public void ZoomSelectingTheUsbHeadsetConnectsItAndAnUnknownDeviceResetsIt()
    {
        StartZoom();
        Tell("ZoomClientSdk", SelectUsbHeadset);
        Acted("ZoomClientSdk", "SetAudioDeviceV2 \"Stand-in USB Headset\"");
        Acted("CallControlSDK", "ConnectHeadset SI2H0001 -> True");
        // No Bluetooth address on a USB endpoint, so the service device is found by its name.
        Logged("Falling back to matching by name");
        Logged("by path: usb-headset-1");

        // A device GUID the tray does not know disconnects the headset.
        Tell("ZoomClientSdk", "SelectDevice \"Speakerphone (Elsewhere)\" {00000000-0000-0000-0000-00000000beef}");
        Logged("Unsupported device: Speakerphone (Elsewhere)");
        Acted("CallControlSDK", "DisconnectHeadset");
    }

    [Fact]
    public void AUsbCallIsDrivenFromTheHeadsetAndReportedToTheService()
    {
        StartZoom();
        Tell("ZoomClientSdk", SelectUsbHeadset);
        Acted("CallControlSDK", "ConnectHeadset SI2H0001");
        Logged("SetZoomActiveDevice() Device activated");
        Tell("ZoomClientSdk", "RING_ON");
        Acted("CallControlSDK", "SetCallState Ringing");
        Tell("CallControlSDK", "sdk Answer");
        Acted("ZoomClientSdk", "SetAudioCmd HOOK_OFF");
        Tell("ZoomClientSdk", "HOOK_OFF");
        Acted("CallControlSDK", "SetCallState Active");
        Logged("DeviceId = usb-headset-1, Direction = INCOMING");
        // Single requires that exactly one call event has been logged at this point.
        Assert.Contains("Name = Accepted, PluginId = 4300", Lines("CallEventInfo").Single());
        ServiceLogged("Call started - software updates will be postponed");

        Tell("CallControlSDK", "sdk HoldStart");
        Acted("ZoomClientSdk", "SetAudioCmd HOLD");
        Tell("ZoomClientSdk", "HOLD");
        Acted("CallControlSDK", "SetCallState Held");
        Tell("CallControlSDK", "sdk HoldEnd");
        Acted("ZoomClientSdk", "SetAudioCmd UNHOLD");
        Tell("ZoomClientSdk", "HOOK_ON");
        Acted("CallControlSDK", "SetCallState Idle");
        // The second call event marks the end of the call and is read once both lines are there.
        Assert.True(SpinWait.SpinUntil(() => Lines("CallEventInfo").Count == 2, Wait));
        Assert.Contains("Name = Disconnected, PluginId = 4300", Lines("CallEventInfo")[1]);
        Assert.Contains("Source = Zoom", Lines("CallEventInfo")[1]);
        ServiceLogged("Call ended - software updates can now proceed");
    }

    [Fact]
    public void MuteFollowsBetweenZoomTheHeadsetAndTheEndpointWithoutEcho()
    {
        StartZoom();
        Tell("ZoomClientSdk", SelectUsbHeadset);
        Acted("CallControlSDK", "ConnectHeadset SI2H0001");
        Logged("SetZoomActiveDevice() Device activated");
        Tell("ZoomClientSdk", "RING_ON");
        Tell("ZoomClientSdk", "HOOK_OFF");
        Acted("CallControlSDK", "SetCallState Active");

        // A mute in Zoom goes to the headset and to the endpoint's mute.
        Tell("ZoomClientSdk", "MUTE");
        Acted("CallControlSDK", "SetMuteState true");
        Acted("NAudio", "Mute " + UsbEndpoint + " true");
        // The endpoint's notice of the tray's own change is not sent back to Zoom.
        Logged("Ignored: AudioDevice.OnVolumeNotification()");
        Assert.DoesNotContain("SetAudioCmd MUTE", ActionLog("ZoomClientSdk"));

        Thread.Sleep(300);
        // A mute change made on the endpoint, not by the tray, is forwarded to Zoom.
        Tell("NAudio", "mute " + UsbEndpoint + " false");
        Acted("ZoomClientSdk", "SetAudioCmd UNMUTE");
        // A mute press on the headset goes to Zoom.
        Tell("CallControlSDK", "sdk Mute");
        Acted("ZoomClientSdk", "SetAudioCmd MUTE");
    }

    [Fact]
    public void TeamsTakesTheOnlineUsbHeadsetAndRingsOnIt()
    {
        // Any process named ms-teams makes the tray start the Teams plugin, which takes the USB
        // headset at once without any device selection.
        StartSoftphone("ms-teams");
        Acted("CallControlSDK", "ConnectHeadset SI2H0001 -> True");
        // The plugin opens the meeting app's channel once the headset is connected.
        Logged("Teams device activated");
        Tell("CallControlSDK", "internal IncomingCall");
        Acted("CallControlSDK", "SetCallState Ringing");
        // The meeting app's channel has no answer command, so the headset's answer stops there.
        Tell("CallControlSDK", "sdk Answer");
        Logged("App -> Teams command: ANSWER_CALL");
        // Takes the last word of each SendInternalCommand line, so the answer must not have added
        // a second internal command.
        Assert.Equal(["DeviceEnterExclusiveMode"], ActionLog("CallControlSDK").Split('\n')
            .Where(l => l.Contains("SendInternalCommand")).Select(l => l.Split(' ').Last()));
    }

    [Fact]
    public void ABluetoothHeadsetsCallGoesThroughTheSystemCalls()
    {
        // The headset is attached through the service's device control. The device list is asked
        // for again until the service reports it attached.
        Control("attach bt-headset-1");
        Assert.True(SpinWait.SpinUntil(() =>
        {
            client.Send(new GetDeviceList());
            return Next<DeviceList>().DevicesProperties.Any(d => d.SerialNumber == "SI2B0001" && d.Attached);
        }, Wait));
        StartZoom();
        Tell("ZoomClientSdk", "SelectDevice \"Headset (Stand-in Bluetooth Headset)\" {5b1c7e0a-3f2d-4c6b-9a41-0d8e2f6a1002}");
        Logged("by path: bt-headset-1");
        // The Bluetooth address matches before the name is tried.
        Assert.Empty(Lines("Falling back to matching by name"));
        Logged("SetZoomActiveDevice() Device activated");

        Tell("ZoomClientSdk", "RING_ON");
        Acted("WindowsCalls", "RequestNewIncomingCall");
        // The call's listener is set once the manager holds the call.
        Logged("callState: INCOMING");
        Tell("WindowsCalls", "AnswerRequested");
        Acted("ZoomClientSdk", "SetAudioCmd HOOK_OFF");
        Tell("ZoomClientSdk", "HOOK_OFF");
        // Answered by the system, so the call is reported active rather than accepted.
        Acted("WindowsCalls", "NotifyCallActive");
        Tell("ZoomClientSdk", "MUTE");
        Acted("WindowsCalls", "NotifyMuted");
        Tell("ZoomClientSdk", "HOOK_ON");
        Acted("WindowsCalls", "NotifyCallEnded");
        Assert.DoesNotContain("ConnectHeadset", ActionLog("CallControlSDK"));
    }

    [Fact]
    public void CloseToTheHiddenWindowEndsTheApp()
    {
        // xvfb-run starts mono as its child, and the child's environment holds the DISPLAY and
        // XAUTHORITY that xvfb-run chose.
        var mono = Children(tray.Id).Single(pid => File.ReadAllText($"/proc/{pid}/comm").Trim() == "mono");
        var environment = File.ReadAllText($"/proc/{mono}/environ").Split('\0');
        // The offsets 8 and 11 are the lengths of "DISPLAY=" and "XAUTHORITY=", which are cut off.
        X11.Close(environment.Single(v => v.StartsWith("DISPLAY=")).Substring(8), environment.Single(v => v.StartsWith("XAUTHORITY=")).Substring(11), "CCMW");
        Assert.True(tray.WaitForExit(15000), "the tray still runs");
    }

    private void SharePortFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PortFile)!);
        // The service writes its port file once it listens, so it may not exist yet. Copying
        // overwrites any older file.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(service.DataPath, "SocketPortNumber")), Wait));
        File.Copy(Path.Combine(service.DataPath, "SocketPortNumber"), PortFile, true);
    }

    private Process StartSoftphone(string name)
    {
        // A copy of sleep in a new temp folder gives a process with exactly this name, and it
        // lives up to 600 seconds unless killed.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.Copy("/bin/sleep", path);
        var softphone = Process.Start(path, "600");
        softphones.Add(softphone);
        return softphone;
    }

    /// <summary>
    /// The Zoom process, once its plugin has given the Zoom stand-in its callback: the stand-in
    /// drops the control lines it reads before that.
    /// </summary>
    private void StartZoom()
    {
        StartSoftphone("Zoom");
        Acted("ZoomClientSdk", "SetAudioCallBack set");
    }

    /// <summary>
    /// The service's registry as it answers a registration, asked until one entry matches.
    /// </summary>
    private void Softphone(Func<SoftphoneData, bool> match) => Assert.True(SpinWait.SpinUntil(() =>
    {
        client.Send(new RegisterSoftphones());
        return Next<SoftphonesRegistered>().Softphones.Any(match);
    }, Wait), "the service's softphones never matched");

    private List<string> Lines(string text)
    {
        // A copy is returned so callers can use it outside the lock.
        lock (output)
            return output.Where(line => line.Contains(text)).ToList();
    }

    private void Logged(string text) => Assert.True(SpinWait.SpinUntil(() => Lines(text).Count > 0, Wait), "tray: " + text);

    /// <summary>
    /// The service's logs are taken from a logs folder beside its data path, and any .log file
    /// there counts.
    /// </summary>
    private void ServiceLogged(string text) => Assert.True(SpinWait.SpinUntil(() =>
        Directory.GetFiles(Path.Combine(service.DataPath, "..", "logs"), "*.log").Any(log => Read(log).Contains(text)), Wait), "service: " + text);

    private static string ActionLog(string standIn) => Read(Path.Combine(TrayDirectory, standIn + ".actions.log"));

    private static void Acted(string standIn, string text) => Assert.True(SpinWait.SpinUntil(() => ActionLog(standIn).Contains(text), Wait), standIn + ": " + text);

    /// <summary>
    /// A control line for a stand-in once it has started, as it empties its control file then.
    /// </summary>
    private static void Tell(string standIn, string line)
    {
        Acted(standIn, "start: control file");
        File.AppendAllText(Path.Combine(TrayDirectory, standIn + ".control"), line + "\n");
    }

    private static string Read(string path)
    {
        try
        {
            // The writer may still hold the file open, so read and delete sharing are allowed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (IOException)
        {
            // FileNotFoundException derives from IOException, so a missing or locked file reads as
            // empty and the poll tries again.
            return string.Empty;
        }
    }

    /// <summary>
    /// A stat line is "pid (comm) state ppid ...". The split on ") " skips a comm that holds
    /// spaces, and element 1 after it is the parent pid. For example, "412 (mono) S 400 ..." gives
    /// 400. A process gone before it is read gives an empty text and never matches.
    /// </summary>
    private static IEnumerable<int> Children(int parent) => Directory.GetDirectories("/proc")
        .Select(Path.GetFileName).Where(name => name!.All(char.IsDigit)).Select(name => int.Parse(name!))
        .Where(pid => Read($"/proc/{pid}/stat").Split(") ").LastOrDefault()?.Split(' ').ElementAtOrDefault(1) == parent.ToString());

    /// <summary>
    /// Kill(true) ends the tray's whole tree, which takes mono and the X server along with
    /// xvfb-run.
    /// </summary>
    public new void Dispose()
    {
        foreach (var softphone in softphones)
            softphone.Kill();
        if (!tray.HasExited)
            tray.Kill(true);
        tray.WaitForExit();
        base.Dispose();
    }

    /// <summary>
    /// Asks an X window, found by its name, to close, as a window manager does (WM_DELETE_WINDOW).
    /// </summary>
    private static class X11
    {
        /// <summary>
        /// Matches Xlib's XClientMessageEvent on 64-bit Linux, where long and pointers are eight
        /// bytes. With int fields padded to eight bytes, the fields use 12 slots, and the 12 pad
        /// fields fill XEvent's 24 longs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClientMessageEvent
        {
            public int type;
            public nint serial;
            public int sendEvent;
            public nint display;
            public nint window;
            public nint messageType;
            public int format;
            public nint data0, data1, data2, data3, data4;
            // XEvent is 24 longs; the rest is padding.
            public nint pad0, pad1, pad2, pad3, pad4, pad5, pad6, pad7, pad8, pad9, pad10, pad11;
        }

        [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
        [DllImport("libX11.so.6")] private static extern int XFetchName(nint display, nint window, out nint name);
        [DllImport("libX11.so.6")] private static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(nint display, nint window, bool propagate, nint mask, ref ClientMessageEvent e);
        [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

        public static void Close(string displayName, string authority, string windowName)
        {
            // libX11 reads the server's key from the environment of this process.
            setenv("XAUTHORITY", authority, 1);
            // XOpenDisplay returns zero when it cannot connect, for example if the authority key
            // is wrong.
            var display = XOpenDisplay(displayName);
            Assert.NotEqual(0, display);
            nint window = 0;
            // The window may not be mapped yet, so the tree is searched again until it appears or
            // 15 seconds pass.
            Assert.True(SpinWait.SpinUntil(() => (window = Find(display, XDefaultRootWindow(display), windowName)) != 0, 15000), "no window " + windowName);
            var message = new ClientMessageEvent
            {
                type = 33, // ClientMessage
                window = window,
                messageType = XInternAtom(display, "WM_PROTOCOLS", false),
                format = 32,
                data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
            };
            // With an empty event mask and no propagation, X delivers the event to the client that
            // created the window, which is the tray.
            XSendEvent(display, window, false, 0, ref message);
            // XSendEvent only queues the request. The flush sends it before the display is closed.
            XFlush(display);
            XCloseDisplay(display);
        }

        /// <summary>
        /// Depth-first search from the root: a window whose name matches is returned, otherwise
        /// each child is searched in turn, and zero means not found.
        /// </summary>
        private static nint Find(nint display, nint window, string windowName)
        {
            // XFetchName returns nonzero only when the window has a name.
            if (XFetchName(display, window, out var name) != 0 && Marshal.PtrToStringAnsi(name) == windowName)
                return window;
            XQueryTree(display, window, out _, out _, out var children, out var count);
            for (var i = 0; i < count; i++)
            {
                // The child list is a native array of window ids, read one pointer-sized slot at a
                // time.
                var found = Find(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), windowName);
                if (found != 0)
                    return found;
            }
            return 0;
        }
    }
}
