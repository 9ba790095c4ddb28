/*
 * Contract for a session-change source with a lifecycle: StartWindow begins listening and raising
 * the four events, and ShutdownWindow asks it to stop.
 */
using LensControlService.SessionEventMonitor.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SessionEventMonitor.Interfaces
{
    public interface ISessionWindow
    {
        event EventHandler SessionLogin;
        event EventHandler SessionLogout;
        event EventHandler SessionLock;
        event EventHandler SessionUnlock;

        void StartWindow();
        void ShutdownWindow();
    }
}
