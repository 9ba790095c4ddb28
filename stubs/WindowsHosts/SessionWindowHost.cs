// Stand-in for 019's hidden WTS session window (user32/wtsapi32 on an STA thread, which this OS lacks): the session changes come from the caller (README).
using SessionEventMonitor.Interfaces;

namespace WindowsHosts;

/// <summary>
/// Raises a logon, logoff, lock or unlock when told to, but only between StartWindow and
/// ShutdownWindow, as the window does while it exists.
/// </summary>
public class SessionWindowHost : ISessionWindow
{
    public event EventHandler SessionLogin = delegate { };
    public event EventHandler SessionLogout = delegate { };
    public event EventHandler SessionLock = delegate { };
    public event EventHandler SessionUnlock = delegate { };
    private volatile bool open;

    /// <summary>
    /// Whether the window exists, between StartWindow and ShutdownWindow.
    /// </summary>
    public bool Open => open;

    public void StartWindow() => open = true;

    public void ShutdownWindow() => open = false;

    public void Logon() => Raise(SessionLogin);

    public void Logoff() => Raise(SessionLogout);

    public void Lock() => Raise(SessionLock);

    public void Unlock() => Raise(SessionUnlock);

    private void Raise(EventHandler sessionEvent)
    {
        if (open)
            sessionEvent(this, EventArgs.Empty);
    }
}
