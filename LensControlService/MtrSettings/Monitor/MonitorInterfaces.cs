namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Watches the configured apps' processes and starts or stops them for the session's user.
    /// </summary>
    public interface IAppMonitor
    {
        event Action<AppDetails> EvtAppStarted;
        event Action<AppDetails> EvtAppStopped;
        void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection);
        void StartMonitoring();
        void Stop();
        void StartApplications();
        void StopApplication(string fileName);
    }

    /// <summary>
    /// Finds, starts and ends an app's process.
    /// </summary>
    public interface IAppLauncher
    {
        int GetProcessId(string fileName);
        bool Terminate(int processId);
        int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false);
    }

    /// <summary>
    /// The active user session: its user, whether that user is an administrator, and processes
    /// started as that user.
    /// </summary>
    public interface IMtrUserSessionHelper
    {
        bool IsActiveSessionAdmin(out int sessionId, out string userName);
        bool RunAsActiveSessionUser(string appPath, string args, string processName, out int processId,
            int? activeSessionId = null, uint? timeInSecondsToWaitFor = null);
    }

    /// <summary>
    /// When an app runs: for an administrator, for the kiosk (room) user, or always (System); a
    /// SingleInstance app is reused when it already runs in the session.
    /// </summary>
    [Flags]
    public enum ApplicationStartMode
    {
        System = 1,
        OnAdmin = 2,
        OnKiosk = 4,
        SingleInstance = 8
    }

    /// <summary>
    /// Whether a process was started and, when it was waited for, its exit code.
    /// </summary>
    public struct ProcResult
    {
        public bool successfullySpawned;
        public uint exitCode;
    }
}
