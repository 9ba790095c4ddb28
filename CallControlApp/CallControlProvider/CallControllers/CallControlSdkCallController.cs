using System;
using System.Diagnostics;
using System.Threading;
using CallControl.CallControlProvider;
using CallControlSDK;

namespace CallControlProvider.CallControllers;

/// <summary>
/// Drives a headset through the static CallControlSDK API. Both connect and disconnect block the
/// calling thread while they wait on SDK callbacks, and each wait is bounded by a timeout.
/// </summary>
internal class CallControlSdkCallController : ICallController, IDisposable
{
    /// <summary>
    /// Auto-reset events release one waiter and then clear themselves, so a signal raised before
    /// anything waits is kept only until the next wait consumes it.
    /// </summary>
    private readonly AutoResetEvent deviceLifecycleEvent = new AutoResetEvent(false);
    private readonly AutoResetEvent exclusiveModeEvent = new AutoResetEvent(false);
    private readonly object connectionLock = new object();

    /// <summary>
    /// This flag is used to track the disposal state of this controller instance. It is used to avoid executing the
    /// dispose logic twice should the IDisposable.Dispose() method be called multiple times.
    /// </summary>
    private bool disposed = false;

    /// <summary>
    /// Keep reference to this delegate so it doesn't get garbage collected.
    /// </summary>
    private EventHandlerDelegate eventHandlerDelegate;

    /// <summary>
    /// This value represents the maximum amount of time (in seconds) this class will wait for a device lifecycle event
    /// to be raised when waiting for a device lifecycle event to be raised before timing out.
    /// </summary>
    private const int DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS = 3;

    /// <summary>
    /// Keep reference to this delegate so it doesn't get garbage collected.
    /// </summary>
    private InternalEventHandlerDelegate internalEventHandlerDelegate;

    /// <summary>
    /// This value represents the maximum amount of time (in seconds) this class will wait for an exclusive mode event
    /// to be raised before timing out.
    /// </summary>
    private const int EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS = 3;

    /// <summary>
    /// This flag indicates whether the Control API is currently connected (or has tried to connect) to a Lens headset.
    /// This is used to prevent multiple attempts to connect to (or disconnect from) a Lens headset through the Control
    /// API.
    /// </summary>
    private bool connected = false;

    public event Action ControllerConnectionSucceeded;
    public event Action ControllerConnectionFailed;
    public event Action Disconnect;
    public event Action Answer;
    public event Action Terminate;
    public event Action Reject;
    public event Action Hold;
    public event Action Resume;
    public event Action Redial;
    public event Action Flash;
    public event Action Mute;
    public event Action Unmute;

    /// <summary>
    /// This function is used to release managed resources held by this controller instance.
    /// </summary>
    public void Dispose()
    {
        // Check to see if this controller instance has already been disposed of, and exit now to avoid executing
        // the dispose logic twice should the IDisposable.Dispose() method be called multiple times.
        if (disposed)
        {
            return;
        }

        // Disconnect from any currently connected Lens headset.
        DisconnectController();

        // Mark this controller instance as disposed of.
        disposed = true;
    }

    public void Active()
    {
        CallControlSDK.CallControl.SetCallState(CallState.Active);
    }

    public void ActiveAndHeld()
    {
        CallControlSDK.CallControl.SetCallState(CallState.ActiveAndHeld);
    }

    public void ActiveAndIncoming()
    {
        CallControlSDK.CallControl.SetCallState(CallState.ActiveAndIncoming);
    }

    /// <summary>
    /// Holds connectionLock for the whole handshake, which can take up to six seconds (3 s
    /// lifecycle wait plus 3 s exclusive-mode wait), so a concurrent DisconnectController blocks
    /// until it finishes.
    /// </summary>
    public void ConnectToController(string id)
    {
        lock (connectionLock)
        {
            // If the Control API is already connected to a Lens headset, exit now.
            if (connected){
                Debug.WriteLine("[ControlCallController] ConnectController :: Device already connected.");
                return;
            }

            // Hook up the Control API event handler delegate function.
            eventHandlerDelegate = OnCCSDKEvent;
            // The delegate is stored in a field before being registered so the native side never
            // calls into a collected delegate.
            CallControlSDK.CallControl.RegisterEventHandler(eventHandlerDelegate);

            // Attempt to connect to Lens.
            connected = CallControlSDK.CallControl.ConnectHeadset(id);
            // If the connection has been formed, hook up the internal event handler delegate function.
            if (connected)
            {
                // Wait for the "device lifecycle" event to be raised for up to "DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS".
                deviceLifecycleEvent.WaitOne(TimeSpan.FromSeconds(DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS));

                // A fresh connection has just been formed, so there *SHOULDN'T* be a "device in exclusive mode"
                // event outstanding. However, to guard against a previous connection aborting without formally
                // closing said connection, reset the exclusive mode event so that it is set to an unset state.
                exclusiveModeEvent.Reset();

                // Hook up the Control API internal event handler delegate function.
                internalEventHandlerDelegate = OnInternalSdkEvent;
                CallControlSDK.CallControl.RegisterInternalEventHandler(internalEventHandlerDelegate);

                // Request that the headset be placed in exclusive mode.
                CallControlSDK.CallControl.SendInternalCommand(InternalCommand.DeviceEnterExclusiveMode);
                Debug.WriteLine("[CallControlSdkCallController] Exclusive mode command sent.");

                // Wait for the "device in exclusive mode" event to be raised for up to
                // "EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS".
                exclusiveModeEvent.WaitOne(TimeSpan.FromSeconds(EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS));

                // Unhook the Control API internal event handler delegate function and dispose of it accordingly.
                CallControlSDK.CallControl.RegisterInternalEventHandler(null);
                internalEventHandlerDelegate = null;
                Debug.WriteLine("[CallControlSdkCallController] Exclusive Mode Run Successful!");
            }
        }
    }

    public void DisconnectController()
    {
        lock (connectionLock)
        {
            // If the Control API is not currently connected to a Lens headset, exit now.
            if (!connected)
            {
                return;
            }

            // Before disconnecting from Lens, ensure that the call state is set back to idle.
            CallControlSDK.CallControl.SetCallState(CallState.Idle);

            // Unhook the Control API event handler delegate function and dispose of it accordingly.
            CallControlSDK.CallControl.RegisterEventHandler(null);
            eventHandlerDelegate = null;

            // Request that the headset be taken put out of exclusive mode.
            exclusiveModeEvent.Reset();
            internalEventHandlerDelegate = OnInternalSdkEvent;
            CallControlSDK.CallControl.RegisterInternalEventHandler(internalEventHandlerDelegate);
            CallControlSDK.CallControl.SendInternalCommand(InternalCommand.DeviceExitExclusiveMode);
            Debug.WriteLine("[CallControlSdkCallController] Ending of Exclusive Mode command sent. Waiting for response…");

            // Wait for the "device out of exclusive mode" event to be raised for up to
            // "EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS".
            exclusiveModeEvent.WaitOne(TimeSpan.FromSeconds(EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS));

            // Unhook the Control API internal event handler delegate function and dispose of it accordingly.
            CallControlSDK.CallControl.RegisterInternalEventHandler(null);
            internalEventHandlerDelegate = null;

            // Disconnect from Lens, and mark the Control API as now disconnected.
            connected = !CallControlSDK.CallControl.DisconnectHeadset();
        }
    }

    public void Held()
    {
        CallControlSDK.CallControl.SetCallState(CallState.Held);
    }

    public void Idle()
    {
        CallControlSDK.CallControl.SetCallState(CallState.Idle);
    }

    public void Incoming()
    {
        CallControlSDK.CallControl.SetCallState(CallState.Ringing);
    }

    public void Outgoing()
    {
        CallControlSDK.CallControl.SetCallState(CallState.Outgoing);
    }

    public void Muted()
    {
        CallControlSDK.CallControl.SetMuteState(true);
    }

    public void Unmuted()
    {
        CallControlSDK.CallControl.SetMuteState(false);
    }

    #region Private functions.

    /// <summary>
    /// This runs on whatever thread the SDK uses for callbacks, so the subscribers of the relayed
    /// events run on that thread as well.
    /// </summary>
    private void OnCCSDKEvent(SdkEvent sdkEvent)
    {
        switch (sdkEvent)
        {
            case SdkEvent.HeadsetConnected:
                // Set the "device lifecycle" event, if another thread is currently waiting on this event to be set.
                deviceLifecycleEvent.Set();

                this.ControllerConnectionSucceeded?.Invoke();
                break;

            case SdkEvent.HeadsetConnectionFailed:
                // Set the "device lifecycle" event, if another thread is currently waiting on this event to be set.
                deviceLifecycleEvent.Set();

                this.ControllerConnectionFailed?.Invoke();
                break;

            case SdkEvent.HeadsetDisconnected:
                this.Disconnect?.Invoke();
                break;

            case SdkEvent.Answer:
                this.Answer?.Invoke();
                break;

            case SdkEvent.Reject:
                this.Reject?.Invoke();
                break;

            case SdkEvent.HoldStart:
                this.Hold?.Invoke();
                break;

            case SdkEvent.HoldEnd:
                this.Resume?.Invoke();
                break;

            case SdkEvent.Redial:
                this.Redial?.Invoke();
                break;

            case SdkEvent.Flash:
                this.Flash?.Invoke();
                break;

            case SdkEvent.Mute:
                this.Mute?.Invoke();
                break;

            case SdkEvent.Unmute:
                this.Unmute?.Invoke();
                break;

            case SdkEvent.End:
                this.Terminate?.Invoke();
                break;

            default:
                break;
        }
    }

    private void OnInternalSdkEvent(InternalEvent internalEvent)
    {
        switch (internalEvent)
        {
            // Entering and leaving exclusive mode signal the same event. A late confirmation of an
            // earlier request can therefore release the next wait, except where that event is
            // reset before the wait.
            case InternalEvent.DeviceEnteredExclusiveMode:
            case InternalEvent.DeviceExitedExclusiveMode:
                // Set the exclusive mode event, if another thread is currently waiting on this event to be set.
                exclusiveModeEvent.Set();
                break;

            default:
                break;
        }
    }

    #endregion
}
