/*
 * Contract that splits session changes into four separate events: login, logout, lock and unlock.
 */
using System;

namespace LensControlService.SessionEventMonitor.Interfaces
{
    public interface ISessionEventWatcher
    {
        event EventHandler SessionLogin;
        event EventHandler SessionLogout;
        event EventHandler SessionLock;
        event EventHandler SessionUnlock;
    }
}
