/*
 * Keeps a list of applications to supervise and starts the ones that fit the active session's
 * role. It stops them on request and turns WMI process creation and deletion events for those apps
 * into EvtAppStarted and EvtAppStopped. The raw WMI watchers are built once in the constructor.
 * StartMonitoring wraps them through the factory, hooks the two handlers and starts them, and Stop
 * tears the wrappers down so StartMonitoring can run again. Initialize fills the list that
 * StartApplications, the stop methods and the event handlers all read. One lock guards that list
 * across starting, stopping and the handlers, which can run on watcher threads.
 */
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.EventWatcher;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using ManagementEventArgs = LensControlService.Utilities.Wrappers.EventWatcher.ManagementEventArgs;

namespace LensControlService.MtrSettings.Monitor
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class AppMonitor : IAppMonitor, IDisposable
    {
        /// <summary>
        /// Filled by Initialize. StartApplications writes ProcessId back into these entries, and
        /// StopApplication and StopApplications later use that value.
        /// </summary>
        private readonly List<AppDetails> appsToMonitor = new();
        private readonly object startStopAppsSync = new();
        private readonly ILogger<AppMonitor> logger;
        private readonly IMtrUserSessionHelper mtrUserSessionHelper;
        private readonly IAppLauncher appLauncher;
        /// <summary>
        /// Wrappers around addedWatcher and deletedWatcher. They are non-null only between
        /// StartMonitoring and Stop, which is how StartMonitoring detects that it is already
        /// running.
        /// </summary>
        private IManagementEventWatcher addedProcessWatcher;
        private IManagementEventWatcher deletedProcessWatcher;
        private readonly ManagementEventWatcher addedWatcher;
        private readonly ManagementEventWatcher deletedWatcher;
        private readonly Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory;
        private bool disposedValue;

        public event Action<AppDetails> EvtAppPreExists;
        public event Action<AppDetails> EvtAppStarted;
        public event Action<AppDetails> EvtAppStopped;

        public AppMonitor(
            ILogger<AppMonitor> logger,
            IMtrUserSessionHelper mtrUserSessionHelper,
            IAppLauncher appLauncher,
            Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory)
        {
            this.logger = logger;
            this.mtrUserSessionHelper = mtrUserSessionHelper;
            this.appLauncher = appLauncher;
            this.watcherFactory = watcherFactory;

            // Polls every second for any new Win32_Process instance; narrowing to monitored apps
            // happens in IsMonitoredApp, not in the query.
            this.addedWatcher = new ManagementEventWatcher(
                new WqlEventQuery("__InstanceCreationEvent", new TimeSpan(0, 0, 1), "TargetInstance isa \"Win32_Process\""));

            this.deletedWatcher = new ManagementEventWatcher(
                new WqlEventQuery("__InstanceDeletionEvent", new TimeSpan(0, 0, 1), "TargetInstance isa \"Win32_Process\""));
        }

        /// <summary>
        /// Entries are appended, not replaced, so calling twice with the same collection lists each
        /// app twice. A null or empty collection leaves the list untouched.
        /// </summary>
        public void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Process monitoring Initialize() method called.");
            }

            // If appDetailsCollection contained valid entries, add them to appsToMonitor, otherwise return with no changes.
            if (appDetailsCollection == null || appDetailsCollection.Count == 0)
            {
                return;
            }

            appsToMonitor.AddRange(appDetailsCollection);
        }

        public void StartMonitoring()
        {
            // Exit out of this method so a duplicate watcher don't end up with running
            if (this.addedProcessWatcher != null || this.deletedProcessWatcher != null ||
                this.addedWatcher == null || this.deletedWatcher == null)
            {
                return;
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("StartMonitoring()");
            }

            this.addedProcessWatcher = watcherFactory(this.addedWatcher);
            this.addedProcessWatcher.EventArrived += new EventHandler<ManagementEventArgs>(this.CheckAddedProcess);

            this.deletedProcessWatcher = watcherFactory(this.deletedWatcher);
            this.deletedProcessWatcher.EventArrived += new EventHandler<ManagementEventArgs>(this.CheckDeletedProcess);

            // Both handlers are attached before either watcher starts, so no early event is raised
            // with nothing subscribed.
            this.addedProcessWatcher.Start();
            this.deletedProcessWatcher.Start();
        }

        public void Stop()
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Process monitoring Stop() method called.");
            }

            this.addedProcessWatcher?.Stop();
            this.addedProcessWatcher?.Dispose();
            // Clearing the fields lets a later StartMonitoring create fresh wrappers around the
            // same underlying watchers.
            this.addedProcessWatcher = null;

            this.deletedProcessWatcher?.Stop();
            this.deletedProcessWatcher?.Dispose();
            this.deletedProcessWatcher = null;

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Stopped the process start and stop watcher.");
            }
        }

        /// <summary>
        /// Chooses one start mode from the active session: an admin gives OnAdmin, a non-admin with
        /// a user name gives OnKiosk, and no user name gives System. Apps flagged System are
        /// started in all three cases.
        /// </summary>
        public void StartApplications()
        {
            bool isAdmin = this.mtrUserSessionHelper.IsActiveSessionAdmin(out int sessionId, out string userName);

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"Current user '{userName}' admin role is {isAdmin}");
            }

            if (isAdmin)
            {
                this.StartApplications(ApplicationStartMode.OnAdmin, sessionId);
            }
            else if (!string.IsNullOrEmpty(userName))
            {
                this.StartApplications(ApplicationStartMode.OnKiosk, sessionId);
            }
            else
            {
                this.StartApplications(ApplicationStartMode.System, sessionId);
            }
        }

        private void StartApplications(ApplicationStartMode startMode, int sessionId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting {mode} apps", startMode.ToString());
            }

            lock (this.startStopAppsSync)
            {
                // Example: with mode OnKiosk, an app flagged only OnAdmin is skipped, while one
                // flagged OnKiosk or System is started.
                List<AppDetails> startApps = appsToMonitor.FindAll(x => x.StartMode.HasFlag(ApplicationStartMode.System) || x.StartMode.HasFlag(startMode));
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogDebug($"Starting {startApps.Count} apps on StartApplications");
                }

                startApps.ForEach(n =>
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Starting app " + n.FileName);
                    }

                    // runAsCurrentUser keeps its default of false, so the launcher starts the app
                    // in the session found by StartApplications.
                    int processId = this.appLauncher.Start(n, sessionId);
                    // -1 marks a failed start; in that case the previous ProcessId is kept rather
                    // than overwritten.
                    if (processId > -1)
                    {
                        n.ProcessId = processId;
                    }
                });
            }
        }

        //Get AppDetails from original monitored appDetails on specific application
        public void StopApplication(string fileName)
        {
            // Matches FileName with case-sensitive ordinal equality and acts only on the first
            // match; an unknown name does nothing.
            lock (this.startStopAppsSync)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Stopping " + fileName + " apps on StopApplication");
                }

                AppDetails appDetails = this.appsToMonitor.FirstOrDefault(x => x.FileName.Equals(fileName));
                if (appDetails != null)
                {
                    int processId = appDetails.ProcessId;
                    // With no recorded id, this falls back to a WMI lookup by name, which may find
                    // a process in any session or return -1; Terminate treats -1 as nothing to
                    // stop.
                    if (processId <= 0)
                    {
                        processId = this.appLauncher.GetProcessId(appDetails.FileName);
                    }
                    this.appLauncher.Terminate(processId);
                }
            }
        }

        public void StopApplications()
        {
            lock (this.startStopAppsSync)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"Stopping {appsToMonitor.Count} apps on StopApplications");
                }

                // Entries that were never started keep ProcessId 0, which Terminate skips as
                // success. Ids are not cleared after the kill.
                appsToMonitor.ForEach(n => this.appLauncher.Terminate(n.ProcessId));
            }
        }

        /// <summary>
        /// TargetInstance of the creation event is the new Win32_Process. Subscribers receive a
        /// fresh AppDetails describing it, not the entry from the monitored list.
        /// </summary>
        public void CheckAddedProcess(object sender, ManagementEventArgs e)
        {
            AppDetails startedApp = IsMonitoredApp(e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance"));
            if (startedApp != null)
            {
                this.EvtAppStarted?.Invoke(startedApp);
            }
        }

        public void CheckDeletedProcess(object sender, ManagementEventArgs e)
        {
            AppDetails stoppedApp = this.IsMonitoredApp(e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance"));
            if (stoppedApp != null)
            {
                this.EvtAppStopped?.Invoke(stoppedApp);
            }
        }

        /// <summary>
        /// Returns null unless name, path and id are all present and some monitored FileName
        /// contains the process name, ignoring case; for example, monitored "Tool.exe" matches
        /// process "tool.exe". The returned copy fills only name, folder, id and session, so
        /// StartMode stays at its default.
        /// </summary>
        private AppDetails IsMonitoredApp(IManagementBaseObject process)
        {
            string procName = process.GetPropertyValue("Name");
            string executablePath = process.GetPropertyValue("ExecutablePath");
            string procId = process.GetPropertyValue("ProcessId");
            // A missing or unparseable SessionId yields 0.
            _ = int.TryParse(process.GetPropertyValue("SessionId"), out int sessionId);

            lock (this.startStopAppsSync)
            {
                if (string.IsNullOrEmpty(procName) || string.IsNullOrEmpty(executablePath) || string.IsNullOrEmpty(procId) || !this.appsToMonitor.Any(x => x.FileName.Contains(procName, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return null;
                }

                return new AppDetails
                {
                    FileName = procName,
                    FileLocation = Path.GetDirectoryName(executablePath),
                    ProcessId = int.Parse(procId),
                    SessionId = sessionId
                };
            }
        }

        /// <summary>
        /// Disposes the wrappers and then the raw watchers, once only; disposedValue makes repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // Note: Do not dispose of managed resources injected in Ctor
                    this.addedProcessWatcher?.Dispose();
                    this.deletedProcessWatcher?.Dispose();
                    this.addedWatcher?.Dispose();
                    this.deletedWatcher?.Dispose();
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
