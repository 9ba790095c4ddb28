namespace LensControlService.Events;

/// <summary>
/// A change of the Windows user session (019 publishes it; 023 restarts the room plugin app on login and unlock).
/// </summary>
public record SessionEvent : IEvent
{
    public SessionEventType SessionEventType { get; init; }
}

/// <summary>
/// 019 names the kinds Session*; 023 reads Login and Unlock, the same values.
/// </summary>
public enum SessionEventType
{
    SessionLogin,
    SessionLogout,
    SessionLock,
    SessionUnlock,
    Login = SessionLogin,
    Unlock = SessionUnlock
}
