/*
 * Starts, finds and stops Windows processes for monitored applications. Start builds the
 * executable path from an AppDetails. For single-instance apps it first queries WMI Win32_Process
 * by name, keeping a match in the target session and killing copies in other sessions. Only when
 * nothing is kept does it launch through the user-session helper, either as the current user or in
 * the given session. GetProcessId and the single-instance check both build WQL through EscapeWql
 * and the injected searcher factory, while Terminate goes through the process wrapper.
 * GetProcessId and Start return -1 on failure instead of throwing, logging the exception.
 */
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.ObjectSearcher;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;

namespace LensControlService.MtrSettings.Monitor
{
    public class AppLauncher : IAppLauncher
    {
        private readonly ILogger<AppLauncher> logger;
        private readonly IMtrUserSessionHelper mtrUserSessionHelper;
        private readonly IStaticProcess staticProcess;
        /// <summary>
        /// Builds a searcher from a complete WQL query string; each call site disposes the searcher
        /// it gets.
        /// </summary>
        private readonly Func<string, IManagementObjectSearcher> searcherFactory;

        public AppLauncher(
            ILogger<AppLauncher> logger,
            IMtrUserSessionHelper mtrUserSessionHelper,
            IStaticProcess staticProcess,
            Func<string, IManagementObjectSearcher> searcherFactory)
        {
            this.logger = logger;
            this.mtrUserSessionHelper = mtrUserSessionHelper;
            this.staticProcess = staticProcess;
            this.searcherFactory = searcherFactory;
        }

        /// <summary>
        /// Returns the id of the first Win32_Process whose Name equals fileName, in any session, or
        /// -1 when none matches or the query throws. A ProcessId that fails to parse leaves value
        /// at 0, so 0 is returned in that case.
        /// </summary>
        public int GetProcessId(string fileName)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("GetProcessId: {fileName}", fileName);
            }
            int processId = -1;
            try
            {
                // Name is compared with the bare executable name such as "app.exe", not a path;
                // EscapeWql keeps a quote in the name from ending the string literal early.
                string query = "SELECT ProcessId FROM Win32_Process WHERE Name = '" + EscapeWql(fileName) + "'";

                using (IManagementObjectSearcher searcher = searcherFactory(query))
                {
                    using IManagementObject moProcess = searcher.Get().FirstOrDefault();
                    if (moProcess != null)
                    {
                        _ = int.TryParse(moProcess.GetPropertyValue("ProcessId"), out int value);
                        processId = value;
                    }
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Unable to get process id for '" + fileName + "'");
                }
            }
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("GetProcessId: {fileName} returning {processId}", fileName, processId);
            }
            return processId;
        }

        /// <summary>
        /// Returns true after a kill and also when processId is zero or negative, because callers
        /// pass 0 or -1 for apps with no known process. Returns false only when the process wrapper
        /// raises ArgumentException.
        /// </summary>
        public bool Terminate(int processId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Stopping process {process}", processId);
            }

            // A non-positive id means there is nothing to stop, so this counts as success rather
            // than failure.
            if (processId <= 0)
            {
                return true;
            }

            try
            {
                IProcess process = staticProcess.GetProcessById(processId);
                process.Kill();
                process.Close();
            }
            catch (ArgumentException ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Failed to terminate process.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the id of a kept running instance or of the newly launched process, or -1 when
        /// launching fails. Example: a SingleInstance app already running in session 2 with
        /// sessionId 2 returns that process's id and nothing new is started. Without the
        /// SingleInstance flag a new launch is attempted.
        /// </summary>
        public int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false)
        {
            int newProcessId = -1;

            try
            {
                string executablePath = Path.Combine(appDetails.FileLocation, appDetails.FileName);

                // Only single-instance apps are checked, and this check may kill copies running in
                // other sessions before the launch below.
                if (appDetails.StartMode.HasFlag(ApplicationStartMode.SingleInstance))
                {
                    newProcessId = this.IsRunningInSession(sessionId, appDetails);
                }

                // -1 here means that either no single-instance check was made or it kept no
                // process, so a launch is needed.
                if (newProcessId < 0)
                {
                    if (runAsCurrentUser)
                    {
                        // This path leaves out sessionId, so the helper receives no session to
                        // target.
                        newProcessId = StartAsCurrentUser(executablePath, appDetails.Arguments, appDetails.FileName);
                    }
                    else
                    {
                        newProcessId = this.StartAsActiveSession(executablePath, appDetails.Arguments, appDetails.FileName, sessionId);
                    }
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Failed to start.");
                }
            }
            return newProcessId;
        }

        /// <summary>
        /// Both start helpers log and swallow launch errors and reset the id to -1, so Start gets
        /// -1 rather than whatever the out parameter held when the exception was thrown.
        /// </summary>
        private int StartAsCurrentUser(string executablePath, string args, string fileName)
        {
            int processId = -1;

            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Starting '" + executablePath + "' as current user");
                }

                mtrUserSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out processId);
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, $"Failed to start {executablePath}\\{fileName}.");
                }
                processId = -1;
            }

            return processId;
        }

        /// <summary>
        /// Same as StartAsCurrentUser, except that sessionId is passed through to the helper.
        /// </summary>
        private int StartAsActiveSession(string executablePath, string args, string fileName, int sessionId)
        {
            int processId = -1;

            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Starting '" + executablePath + "' as active session user");
                }

                mtrUserSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out processId, sessionId);
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, $"Failed to start {executablePath}\\{fileName}.");
                }
                processId = -1;
            }

            return processId;
        }


        /// <summary>
        /// Scans every running process with the app's name and returns the first one to keep, or
        /// -1. A process in sessionId is kept. A process in session 0 is kept when the app has the
        /// System flag. Any other match is killed and the scan goes on. Example: with sessionId 2
        /// and copies listed in sessions 1 and then 2, the session-1 copy is killed and the
        /// session-2 id is returned.
        /// </summary>
        private int IsRunningInSession(int sessionId, AppDetails appDetails)
        {
            int foundProcessId = -1;

            try
            {
                string query = "SELECT Name,ProcessId,SessionId,CommandLine FROM Win32_Process WHERE Name = '" + EscapeWql(appDetails.FileName) + "'";
                using IManagementObjectSearcher searcher = searcherFactory(query);
                {
                    var mos = searcher.Get();
                    foreach (IManagementObject process in mos)
                    {
                        // A ProcessId or SessionId that fails to parse becomes 0, so such a row is
                        // treated as being in session 0.
                        _ = int.TryParse(process.GetPropertyValue("ProcessId"), out int processId);
                        _ = int.TryParse(process.GetPropertyValue("SessionId"), out int value);
                        string strCommandLine = process.GetPropertyValue("CommandLine");

                        if (value != sessionId)
                        {
                            // Session 0 is the services session; a System app running there is
                            // accepted as the single instance, whichever session was asked for.
                            if (value == 0 && appDetails.StartMode.HasFlag(ApplicationStartMode.System))
                            {
                                if (logger.IsEnabled(LogLevel.Debug))

                                {
                                    logger.LogDebug($"Application ({appDetails.FileName}:{processId}) has System Flag under sessionID: {value}. System application is already running.");
                                }

                                foundProcessId = processId;
                                break;
                            }

                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug($"Application ({appDetails.FileName}:{processId}) has SingleInstance Flag under sessionID: {value}. Trying to kill it");
                            }

                            // The kill runs inside the loop, so an exception here ends the scan
                            // and, through the catch below, returns -1 even if a later process
                            // would have matched.
                            IProcess process1 = staticProcess.GetProcessById(processId);
                            process1.Kill();
                        }
                        else
                        {
                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug($"Application ({appDetails.FileName}:{processId}) has SingleInstance Flag under sessionID: {value}. This is the same sessionId as current");
                            }

                            foundProcessId = processId;
                            break;
                        }
                    }
                };
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Unable to enumerate process '" + appDetails.FileName + "'");
                }
            }
            return foundProcessId;
        }

        /// <summary>
        /// Doubles backslashes before escaping quotes so the added escape characters are not
        /// themselves doubled; for example, it's\a.exe becomes it\'s\\a.exe. A null value stays
        /// null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
