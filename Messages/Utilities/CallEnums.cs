namespace LensControlService.Utilities;

/// <summary>
/// The states of a call, as the tray app reports them; the service maps them to cloud call statuses.
/// </summary>
public enum CallStateName
{
    None,
    Started,
    Stopped,
    Connecting,
    Connected,
    Disconnected,
    Held,
    Muted,
    Voicemail,
    Error,
    Accepted
}

public enum CallDirection
{
    INCOMING,
    OUTGOING
}

public enum CallLineType
{
    TALK
}

/// <summary>
/// PRIMARY when the call action came from the operating system's VoIP subsystem, SECONDARY
/// otherwise.
/// </summary>
public enum CallUserAction
{
    PRIMARY,
    SECONDARY
}
