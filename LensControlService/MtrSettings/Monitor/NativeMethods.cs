/*
 * Declares the Remote Desktop Services and kernel32 functions through P/Invoke. Each is exposed on
 * IWtsMethods as a Call method that passes arguments and results through unchanged, so code
 * written against the interface can take another implementation. The enums and WTS_SESSION_INFO
 * mirror native types and keep only the members callers use; their numeric values and field order
 * must match the native definitions.
 */
using System.Runtime.InteropServices;

namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// The Remote Desktop Services (WTS) and process calls that find the active session and its
    /// user's token.
    /// </summary>
    public interface IWtsMethods
    {
        nint CallWTSOpenServer(string serverName);
        void CallWTSCloseServer(nint hServer);
        int CallWTSEnumerateSessions(nint hServer, int reserved, int version, ref nint ppSessionInfo, ref int pCount);
        void CallWTSFreeMemory(nint pMemory);
        uint CallWTSGetActiveConsoleSessionId();
        bool CallWTSQuerySessionInformation(nint hServer, int sessionId, NativeMethods.WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);
        int CallWTSQueryUserToken(uint sessionId, ref nint phToken);
        uint CallWaitForSingleObject(nint hHandle, uint dwMilliseconds);
        bool CallGetExitCodeProcess(nint hProcess, out uint lpExitCode);
    }

    /// <summary>
    /// The calls of wtsapi32 and kernel32 behind IWtsMethods (ANSI strings, as the callers read
    /// them).
    /// </summary>
    public class NativeMethods : IWtsMethods
    {
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive = 0
        }

        public enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        /// <summary>
        /// Sequential layout keeps the native field order and size, which stepping through the
        /// session array that enumeration returns depends on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public int sessionId;
            /// <summary>
            /// LPStr marshals an ANSI string pointer, matching the ANSI entry points that the
            /// default character set of these imports selects.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS state;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure reason after the call. The
        /// imports without it don't keep that value reliably.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern nint WTSOpenServer(string pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(nint hServer);

        /// <summary>
        /// A nonzero return means success: ppSessionInfo then points to pCount structs, and that
        /// block must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern int WTSEnumerateSessions(nint hServer, int reserved, int version, ref nint ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(nint pMemory);

        /// <summary>
        /// ppBuffer is allocated by the system and must also be freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);

        /// <summary>
        /// On success, phToken holds the session user's token handle, which the caller then owns
        /// and must close.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern int WTSQueryUserToken(uint sessionId, ref nint phToken);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Returns 0 once the handle is signaled, as for a process that has exited. A
        /// dwMilliseconds of uint.MaxValue waits without limit.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

        /// <summary>
        /// While the process still runs, lpExitCode reads STILL_ACTIVE (259), so waiting first
        /// yields the real exit code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);

        public nint CallWTSOpenServer(string serverName) => WTSOpenServer(serverName);
        public void CallWTSCloseServer(nint hServer) => WTSCloseServer(hServer);
        public int CallWTSEnumerateSessions(nint hServer, int reserved, int version, ref nint ppSessionInfo, ref int pCount) => WTSEnumerateSessions(hServer, reserved, version, ref ppSessionInfo, ref pCount);
        public void CallWTSFreeMemory(nint pMemory) => WTSFreeMemory(pMemory);
        public uint CallWTSGetActiveConsoleSessionId() => WTSGetActiveConsoleSessionId();
        public bool CallWTSQuerySessionInformation(nint hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned) => WTSQuerySessionInformation(hServer, sessionId, wtsInfoClass, out ppBuffer, out pBytesReturned);
        public int CallWTSQueryUserToken(uint sessionId, ref nint phToken) => WTSQueryUserToken(sessionId, ref phToken);
        public uint CallWaitForSingleObject(nint hHandle, uint dwMilliseconds) => WaitForSingleObject(hHandle, dwMilliseconds);
        public bool CallGetExitCodeProcess(nint hProcess, out uint lpExitCode) => GetExitCodeProcess(hProcess, out lpExitCode);
    }
}
