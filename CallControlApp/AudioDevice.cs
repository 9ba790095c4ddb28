/*
 * Wraps one Windows Core Audio endpoint (an NAudio MMDevice) as an IDevice that exposes its ID,
 * names, sessions, a Bluetooth address read from a device property, and its mute state. Mute flows
 * two ways. SetMuted writes the endpoint mute, and the endpoint's volume notifications are
 * forwarded to the IActiveDeviceListener given to SetActivated. Those notifications arrive only
 * while this instance is the single static active device, and SetDeactivated detaches them. Both
 * directions share mIsMuted and a small state machine under devLock. The state machine refuses to
 * switch between "set here" and "notified by the endpoint" within 200 ms, so a notification that
 * lands right after a SetMuted call is not passed to the listener, and the reverse also holds.
 */
namespace CallControl.CallControlApp;

using CallControl.Plugins;
using global::CallControlApp;

using Microsoft.Extensions.Logging;

using NAudio.CoreAudioApi;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class AudioDevice : IDevice, IDisposable
{
    /// <summary>
    /// Property key whose value GetBtMacAddress reads as a string path; the Bluetooth address is
    /// taken from the end of that path.
    /// </summary>
    public static readonly PropertyKey PKEY_BTHENUM_Path = new(new Guid(0xB3F8FA53, 0x0004, 0x438E, 0x90, 0x03, 0x51, 0xA4, 0x6E, 0x13, 0x9B, 0xFC), 39);

    /// <summary>
    /// Start value will be set to Idle on purpose in order not to accidentally affect the mute command
    /// from device button press only at start. If an invalid mute operation is started within the transition delay,
    /// it will not be handled as this state machine is meant for handling Windows API mute notification only. Current
    /// state would need to be active to handle that notification.
    /// </summary>
    private readonly MuteOperationStateMachine mMuteOperationStateMachine = new();

    /// <summary>
    /// Guards mIsMuted, the state machine and activation, so that SetMuted, volume notifications
    /// and activation changes on different threads run one at a time for this instance.
    /// </summary>
    private readonly object devLock = new();
    private readonly MMDevice mDevice;
    private readonly ILogger<AudioDevice> logger;
    /// <summary>
    /// Shared by every AudioDevice: at most one instance is the active device whose mute
    /// notifications are forwarded. The comparison is by reference, so two AudioDevice objects
    /// wrapping the same endpoint count as different devices.
    /// </summary>
    private static IDevice? sActiveDevice = null;
    private string deviceSerialNumber = string.Empty;
    private string deviceBluetoothAddress = string.Empty;
    /// <summary>
    /// Last mute state this object has seen or set. OnVolumeNotification compares each notification
    /// against it to tell real changes from repeats, and SetActivated seeds it from the endpoint.
    /// </summary>
    private bool mIsMuted = false;
    private IActiveDeviceListener? activeDeviceListener;

    public AudioDevice(MMDevice mmDevice, ILogger<AudioDevice> logger)
    {
        this.logger = logger;
        this.mDevice = mmDevice;
    }

    /// <summary>
    /// Refreshes the endpoint's session list first, then wraps each session in a new
    /// AudioDeviceSession; every read builds a new list.
    /// </summary>
    public IEnumerable<IDeviceAudioSession> Sessions
    {
        get
        {
            var sessions = new List<IDeviceAudioSession>();

            this.mDevice.AudioSessionManager.RefreshSessions();

            var devSessions = this.mDevice.AudioSessionManager.Sessions;
            for (int i = 0; i < devSessions.Count; ++i)
            {
                var session = new AudioDeviceSession(devSessions[i]);
                sessions.Add(session);
            }

            return sessions;
        }
    }

    public string GetId() => this.mDevice.ID;

    /// <summary>
    /// Returns an empty string when the property is absent or the path has no usable tail. The
    /// result is only logged and returned; GetDeviceBluetoothAddress returns a separate value that
    /// is set through SetDeviceBluetoothAddress.
    /// </summary>
    public string GetBtMacAddress()
    {
        var btAddress = string.Empty;

        if (this.mDevice.Properties.Contains(PKEY_BTHENUM_Path))
        {
            var btPath = (string)this.mDevice.Properties[PKEY_BTHENUM_Path].Value;
            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("Extracting Bluetooth Mac address from path: \"" + btPath + "\".");
            }

            // The address is the 12 characters after the last '&'. For the path "X&ABCDEF123456"
            // (length 14), the last '&' is at index 1, 1 + 12 = 13 is within 14, and Substring(2,
            // 12) yields "ABCDEF123456".
            var lastAmpersand = btPath.LastIndexOf('&');
            if (lastAmpersand != -1 && lastAmpersand + 12 <= btPath.Length)
            {
                btAddress = btPath.Substring(lastAmpersand + 1, 12);
            }
        }

        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("Bluetooth Mac address for device {DeviceName} is: \"{BtAddress}\".", this.mDevice.DeviceFriendlyName, btAddress);
        }

        return btAddress;
    }

    public string GetDeviceSerialNumber() => this.deviceSerialNumber;

    public void SetDeviceSerialNumber(string deviceSerialNumber) => this.deviceSerialNumber = deviceSerialNumber;

    public string GetDeviceBluetoothAddress() => this.deviceBluetoothAddress;

    public void SetDeviceBluetoothAddress(string bluetoothAddress) => this.deviceBluetoothAddress = bluetoothAddress;

    public string GetFriendlyName() => this.mDevice.FriendlyName;

    public string GetDeviceInterfaceFriendlyName() => this.mDevice.DeviceFriendlyName;

    /// <summary>
    /// Returns true both when the mute is handled and when the state machine refuses the call; it
    /// returns false only when an exception was caught.
    /// </summary>
    public bool SetMuted(bool isMuted)
    {
        try
        {
            lock (this.devLock)
            {
                var threadID = Thread.CurrentThread.ManagedThreadId;

                // If the state machine indicates that we should transition.
                if (!this.mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.OnSetMuteOperation))
                {
                    // Reached when a volume notification was accepted no more than 200 ms ago. The
                    // endpoint is left untouched and mIsMuted keeps its value.
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation($"BLOCKED: AudioDevice.SetMuted({isMuted}). Thread Id {threadID}");
                    }
                    return true;
                }

                var isChange = false;
                // Compares against the endpoint itself rather than mIsMuted, so the write decision
                // does not depend on the cached value.
                isChange = this.mDevice.AudioEndpointVolume.Mute != isMuted;

                // Attempt to set the state.
                if (isChange)
                {
                    // The state stays OnSetMuteOperation after this write. For the next 200 ms, a
                    // volume notification that differs from the new value is blocked from reaching
                    // the listener.
                    this.mDevice.AudioEndpointVolume.Mute = isMuted;
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation($"SET: AudioDevice.SetMuted({isMuted}). Win11. Thread Id {threadID}");
                    }
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation($"Ignored: AudioDevice.SetMuted({isMuted}). Win11. Thread Id {threadID}");
                    }
                }

                // With nothing written, the state returns to Idle so the next notification is not
                // blocked. In both branches mIsMuted is then set to the requested value, so the
                // notification that echoes this write finds no change and is ignored.
                if (!isChange)
                {
                    this.mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);
                }

                // Set the member variable to track state.
                this.mIsMuted = isMuted;

                return true;
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError($"SetMuted() exception {ex}");
            }
        }

        // Reached only after the catch block has logged the exception.
        return false;
    }

    /// <summary>
    /// Runs on the thread that raises the endpoint notification, and only while this instance is
    /// subscribed through SetActivated. Trace: after SetMuted(true), mIsMuted is true. An echo with
    /// Muted = true is ignored. A Muted = false notification within 200 ms sets mIsMuted to false
    /// but is blocked, so the listener is not called.
    /// </summary>
    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        if (data is not null)
        {
            // The 50 ms pause comes before the lock is taken, so a SetMuted call that gets the
            // lock in that time has already updated mIsMuted when the comparison runs.
            Thread.Sleep(50);

            lock (this.devLock)
            {
                var isMuted = data.Muted;
                var threadID = Thread.CurrentThread.ManagedThreadId;
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("AudioDevice.OnVolumeNotification()." +
                        $"isMuted = {isMuted}, " +
                        $"this.mIsMuted = {this.mIsMuted}, " +
                        $"data.MasterVolume = {data.MasterVolume}, " +
                        $"System.Volume = {this.mDevice.AudioSessionManager.SimpleAudioVolume.Volume}, " +
                        $"data.Muted = {data.Muted}, " +
                        $"data.Guid = {data.Guid}, " +
                        $"Thread Id {threadID}");
                }

                var isChange = this.mIsMuted != isMuted;
                if (isChange)
                {
                    // Updated before the state machine check, so even a blocked notification
                    // becomes the baseline for the next comparison.
                    this.mIsMuted = isMuted;

                    // If the state machine indicates thing we should transition.
                    if (!this.mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.OnVolumeNotificationOperation))
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation($"BLOCKED: AudioDevice.OnVolumeNotification(). isMuted = {isMuted}. Thread Id {threadID}");
                        }
                        return;
                    }

                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation($"SET: AudioDevice.OnVolumeNotification(). isMuted = {isMuted}. Thread Id {threadID}");
                    }
                    // The listener receives the interface friendly name, not the endpoint ID,
                    // together with the new mute value.
                    this.activeDeviceListener?.OnDeviceMuteChanged(this.mDevice.DeviceFriendlyName, isMuted);
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation($"Ignored: AudioDevice.OnVolumeNotification(). Thread Id {threadID}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tracks which side last touched the mute and when. Only a switch from one operation state to
    /// the other within TRANSITION_DELAY is refused; Idle is always accepted, and the machine
    /// accepts anything while it is Idle.
    /// </summary>
    private class MuteOperationStateMachine
    {
        /// <summary>
        /// Compared with a strict greater-than, so exactly 200 ms after the last accepted
        /// transition is still inside the window.
        /// </summary>
        private static readonly long TRANSITION_DELAY = 200; // 200 milliseconds.

        /// <summary>
        /// Starts as Idle, so the first operation of either kind is accepted.
        /// </summary>
        private MuteOperationState mLastOpState = MuteOperationState.Idle;
        private long mLastOpTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        public bool TrySetOperationState(MuteOperationState newState)
        {
            var timeNow = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // Example: the last state is OnSetMuteOperation at time 1000.
            // OnVolumeNotificationOperation at 1150 is refused because 150 is not above 200, and
            // at 1201 it is accepted. OnSetMuteOperation at 1150 is accepted because it matches
            // the last state.
            var isTransitionable = newState == MuteOperationState.Idle
                || this.mLastOpState == MuteOperationState.Idle
                || newState == this.mLastOpState
                || (timeNow - this.mLastOpTime) > TRANSITION_DELAY;

            if (isTransitionable)
            {
                // Each accepted call restarts the 200 ms window, including one that repeats the
                // current state.
                this.mLastOpState = newState;
                this.mLastOpTime = timeNow;
            }

            return isTransitionable;
        }
    }

    private enum MuteOperationState
    {
        OnSetMuteOperation = 0,
        OnVolumeNotificationOperation = 1,
        Idle = 2,
    }

    /// <summary>
    /// Makes this instance the single active device: it subscribes to volume notifications, seeds
    /// mIsMuted from the endpoint and resets the state machine. If another device is still active,
    /// an error is logged and the static reference is overwritten.
    /// </summary>
    public void SetActivated(IActiveDeviceListener listener)
    {
        lock (this.devLock)
        {
            if (sActiveDevice != this)
            {
                if (sActiveDevice is not null && this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError($"SetActivated(): Device was not deactivated: {sActiveDevice.GetDeviceInterfaceFriendlyName()} Thread id: {Thread.CurrentThread.ManagedThreadId}");
                }

                sActiveDevice = this;
                this.activeDeviceListener = listener;
                // Removing before adding keeps a single subscription even if this instance's
                // handler is still attached.
                this.mDevice.AudioEndpointVolume.OnVolumeNotification -= this.OnVolumeNotification;
                this.mDevice.AudioEndpointVolume.OnVolumeNotification += this.OnVolumeNotification;
                this.mIsMuted = this.mDevice.AudioEndpointVolume.Mute;
                // Resetting to Idle lets the first mute operation of either kind pass without
                // waiting out the window.
                this.mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);

                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation($"SetActivated(): Device ACTIVATED: {this.mDevice.DeviceFriendlyName}, muted={this.mIsMuted}, Thread id: {Thread.CurrentThread.ManagedThreadId}");
                }
            }
            else if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError($"SetActivated(): Device already activated: {this.mDevice.DeviceFriendlyName} Thread id: {Thread.CurrentThread.ManagedThreadId}");
            }
        }
    }

    /// <summary>
    /// Only the active instance detaches. A call on an inactive instance, or when no device is
    /// active, only logs an error.
    /// </summary>
    public void SetDeactivated()
    {
        lock (this.devLock)
        {
            if (sActiveDevice is null)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError($"SetDeactivated(): There is no active device. Thread id: {Thread.CurrentThread.ManagedThreadId}");
                }
            }
            else if (sActiveDevice == this)
            {
                this.activeDeviceListener = null;
                sActiveDevice = null;
                this.mDevice.AudioEndpointVolume.OnVolumeNotification -= this.OnVolumeNotification;
                this.mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);

                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation($"SetDeactivated(): Device deactivated: {this.mDevice.DeviceFriendlyName} Thread id: {Thread.CurrentThread.ManagedThreadId}");
                }
            }
            else if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError($"SetDeactivated(): Device already deactivated: {this.mDevice.DeviceFriendlyName} Thread id: {Thread.CurrentThread.ManagedThreadId}");
            }
        }
    }

    /// <summary>
    /// The Bluetooth address takes precedence, so a device with both values set reports BLUETOOTH.
    /// Both values come from the setters, not from the endpoint.
    /// </summary>
    public DeviceConnectionType GetConnectionType()
    {
        if (!string.IsNullOrEmpty(this.deviceBluetoothAddress))
        {
            return DeviceConnectionType.BLUETOOTH;
        }

        if (!string.IsNullOrEmpty(this.deviceSerialNumber))
        {
            return DeviceConnectionType.USB;
        }

        return DeviceConnectionType.UNKNOWN;
    }

    /// <summary>
    /// Releases only the wrapped MMDevice; it does not call SetDeactivated, so an active instance
    /// stays referenced by sActiveDevice.
    /// </summary>
    public void Dispose() => this.mDevice.Dispose();
}
