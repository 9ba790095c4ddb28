// Stand-in for the headset vendor's managed call-control SDK (CallControlSDK), which these machines
// lack; written from its callers in 039 (CallControlSdkCallController, TeamsApi). Not the product's
// code. Control file CallControlSDK.control, action log CallControlSDK.actions.log beside the app.
using StandIn;

namespace CallControlSDK;

public delegate void EventHandlerDelegate(SdkEvent sdkEvent);

public delegate void InternalEventHandlerDelegate(InternalEvent internalEvent);

/// <summary>What the connected headset reports: its connection and its call buttons.</summary>
public enum SdkEvent
{
    HeadsetConnected,
    HeadsetConnectionFailed,
    HeadsetDisconnected,
    Answer,
    Reject,
    HoldStart,
    HoldEnd,
    Redial,
    Flash,
    Mute,
    Unmute,
    End,
}

/// <summary>The internal channel: exclusive mode confirmations and the meeting app's events.</summary>
public enum InternalEvent
{
    DeviceEnteredExclusiveMode,
    DeviceExitedExclusiveMode,
    EndCall,
    IncomingCall,
    Hold,
    Unhold,
    PinScreen,
    UnpinScreen,
    HideOptions,
    ShowOptions,
    VolumeUp,
    VolumeDown,
}

public enum InternalCommand
{
    DeviceEnterExclusiveMode,
    DeviceExitExclusiveMode,
    EndCall,
    Unhold,
    Hold,
    PinScreen,
    UnpinScreen,
    VolumeUp,
    VolumeDown,
}

public enum CallState
{
    Idle,
    Ringing,
    Outgoing,
    Active,
    Held,
    ActiveAndHeld,
    ActiveAndIncoming,
}

/// <summary>
/// One headset connection at a time, one event handler and one internal event handler (null
/// removes it). Events reach the handler registered when they are delivered, on the stand-in's
/// own thread.
/// </summary>
public static class CallControl
{
    private static readonly object sync = new();
    private static EventHandlerDelegate? eventHandler;
    private static InternalEventHandlerDelegate? internalEventHandler;
    private static string? connectedSerial;
    private static readonly StandInFiles files = new("CallControlSDK", OnControlLine);

    public static void RegisterEventHandler(EventHandlerDelegate? handler)
    {
        lock (sync)
        {
            eventHandler = handler;
        }

        files.Log("RegisterEventHandler " + (handler == null ? "null" : "set"));
    }

    public static bool RegisterInternalEventHandler(InternalEventHandlerDelegate? handler)
    {
        lock (sync)
        {
            internalEventHandler = handler;
        }

        files.Log("RegisterInternalEventHandler " + (handler == null ? "null" : "set"));
        return true;
    }

    /// <summary>False for an empty serial number; otherwise the headset connects and says so.</summary>
    public static bool ConnectHeadset(string serial)
    {
        var ok = !string.IsNullOrWhiteSpace(serial);
        if (ok)
        {
            lock (sync)
            {
                connectedSerial = serial;
            }

            files.Post(() => Raise(SdkEvent.HeadsetConnected));
        }

        files.Log($"ConnectHeadset {serial} -> {ok}");
        return ok;
    }

    /// <summary>False when no headset is connected.</summary>
    public static bool DisconnectHeadset()
    {
        string? serial;
        lock (sync)
        {
            serial = connectedSerial;
            connectedSerial = null;
        }

        if (serial != null)
        {
            files.Post(() => Raise(SdkEvent.HeadsetDisconnected));
        }

        files.Log($"DisconnectHeadset {serial} -> {serial != null}");
        return serial != null;
    }

    /// <summary>
    /// A connected headset confirms entering and leaving exclusive mode; the meeting app's commands
    /// are only recorded.
    /// </summary>
    public static void SendInternalCommand(InternalCommand command)
    {
        bool connected;
        lock (sync)
        {
            connected = connectedSerial != null;
        }

        files.Log("SendInternalCommand " + command + (connected ? string.Empty : " (no headset connected)"));
        if (connected && command == InternalCommand.DeviceEnterExclusiveMode)
        {
            files.Post(() => RaiseInternal(InternalEvent.DeviceEnteredExclusiveMode));
        }
        else if (connected && command == InternalCommand.DeviceExitExclusiveMode)
        {
            files.Post(() => RaiseInternal(InternalEvent.DeviceExitedExclusiveMode));
        }
    }

    public static void SetCallState(CallState callState) => files.Log("SetCallState " + callState);

    public static void SetMuteState(bool muted) => files.Log("SetMuteState " + (muted ? "true" : "false"));

    private static void Raise(SdkEvent sdkEvent)
    {
        EventHandlerDelegate? handler;
        lock (sync)
        {
            handler = eventHandler;
        }

        files.Log("event " + sdkEvent + (handler == null ? " (no handler)" : string.Empty));
        handler?.Invoke(sdkEvent);
    }

    private static void RaiseInternal(InternalEvent internalEvent)
    {
        InternalEventHandlerDelegate? handler;
        lock (sync)
        {
            handler = internalEventHandler;
        }

        files.Log("internal event " + internalEvent + (handler == null ? " (no handler)" : string.Empty));
        handler?.Invoke(internalEvent);
    }

    /// <summary>"sdk &lt;SdkEvent&gt;" or "internal &lt;InternalEvent&gt;" (names ignore case).</summary>
    private static void OnControlLine(string line)
    {
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 2 && words[0] == "sdk" && Enum.TryParse(words[1], true, out SdkEvent sdkEvent))
        {
            Raise(sdkEvent);
        }
        else if (words.Length == 2 && words[0] == "internal" && Enum.TryParse(words[1], true, out InternalEvent internalEvent))
        {
            RaiseInternal(internalEvent);
        }
        else
        {
            files.Log("control error: expected \"sdk <SdkEvent>\" or \"internal <InternalEvent>\"");
        }
    }
}
