/*
 * A thread-pool timer drives Poll. Each pass maps every configured plugin to a process type, asks
 * the process provider about each of the plugin's process names, and compares the answer with the
 * running set. An event is raised only when that comparison changes. Plugins whose guid has no
 * entry in the map are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CallControl.Plugins;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Softphones
{
    /// <summary>
    /// Looks for the processes of each configured plugin every second and raises Started when one
    /// of them appears and Stopped when the last of them is gone. The first look comes one period
    /// after construction, so the subscribers made right after it see the processes already
    /// running.
    /// </summary>
    public class SoftphoneProcessWatcher : ISoftphoneProcessWatcher, IDisposable
    {
        private static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(1);
        private readonly Dictionary<Guid, SoftphoneProcessType> pluginGuid2ProcessType = new() {
            { PluginGuid.ZOOM, SoftphoneProcessType.Zoom },
            { PluginGuid.TEAMS, SoftphoneProcessType.Teams }
        };
        /// <summary>
        /// Process types seen running on an earlier pass; Add and Remove returning true mark the
        /// edges that raise Started and Stopped.
        /// </summary>
        private readonly HashSet<SoftphoneProcessType> running = new();
        private readonly object pollLock = new();
        private readonly IProcessProvider processProvider;
        private readonly ILogger<SoftphoneProcessWatcher> logger;
        private readonly System.Threading.Timer timer;

        public event Action<SoftphoneProcessType> SoftphoneProcessStarted;
        public event Action<SoftphoneProcessType> SoftphoneProcessStopped;

        public SoftphoneProcessWatcher(IProcessProvider processProvider, ILogger<SoftphoneProcessWatcher> logger)
        {
            this.processProvider = processProvider;
            this.logger = logger;
            // Disposing the timer stops further ticks, but a pass that is already running still
            // finishes.
            timer = new System.Threading.Timer(_ => Poll(), null, PollPeriod, PollPeriod);
        }

        private void Poll()
        {
            // A slow look is not overlapped by the next tick.
            if (!Monitor.TryEnter(pollLock))
                return;
            try
            {
                foreach (var pluginInfo in PluginsConfiguration.PluginInfoList)
                {
                    if (!pluginGuid2ProcessType.TryGetValue(pluginInfo.Guid, out var processType))
                        continue;
                    // One matching name is enough; Any stops at the first name found, so later
                    // names are not queried.
                    var isRunning = pluginInfo.ProcessNames.Any(IsProcessRunning);
                    if (isRunning && running.Add(processType))
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                            logger.LogInformation("Softphone process started: {processType}", processType);
                        // Raised on the timer thread while pollLock is held, so a slow handler
                        // delays the next pass, which is then skipped.
                        SoftphoneProcessStarted?.Invoke(processType);
                    }
                    else if (!isRunning && running.Remove(processType))
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                            logger.LogInformation("Softphone process stopped: {processType}", processType);
                        SoftphoneProcessStopped?.Invoke(processType);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends only this pass. Types handled earlier in the pass keep their new
                // state, the rest keep the old one, and the next tick tries again.
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "Looking for softphone processes failed");
            }
            finally
            {
                Monitor.Exit(pollLock);
            }
        }

        private bool IsProcessRunning(string processName)
        {
            // The list is built first so that every handle is disposed before the count is read;
            // only the count is used.
            var processes = processProvider.GetProcessesByName(processName).ToList();
            foreach (var process in processes)
                process.Dispose();
            return processes.Count > 0;
        }

        public void Dispose() => timer.Dispose();
    }
}
