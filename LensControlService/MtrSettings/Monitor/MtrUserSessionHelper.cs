/*
 * Finds the interactive Windows session through WTS calls, resolves the user logged on to it and
 * whether that user is a local administrator, and starts executables inside that session under the
 * user's own token. GetActiveSessionId and GetActiveUsername each open a WTS server handle, walk
 * the native session array, stop at the first session in the active state, and release the array
 * and the handle in finally blocks. RunAsActiveSessionUserWithProcResult chains session lookup,
 * path cleanup in GetPathWithoutArguments, quoting in GetCommandLine, a primary token from
 * GetSessionUserToken, an environment block and CreateProcessAsUser, then optionally waits for the
 * child and reads its exit code. IsActiveSessionAdmin feeds the username lookup into the
 * Administrators group check. Each call acquires and releases its own native resources, so nothing
 * but the injected dependencies is shared between calls.
 */
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Impersonation.Structs;
using Enums = LensControlService.Utilities.Impersonation.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Keeps no mutable state of its own; every method opens and frees its native handles within
    /// the same call.
    /// </summary>
    public class MtrUserSessionHelper : IMtrUserSessionHelper
    {
        private readonly ILogger<MtrUserSessionHelper> logger;
        /// <summary>
        /// Wrapper through which token duplication, environment block creation, CreateProcessAsUser
        /// and CloseHandle are called.
        /// </summary>
        private readonly IImpersonationImportedMethodsHelper impersonation;
        /// <summary>
        /// Wrapper through which WTS session enumeration and queries, WaitForSingleObject and
        /// GetExitCodeProcess are called.
        /// </summary>
        private readonly IWtsMethods wtsMethods;

        public MtrUserSessionHelper(ILogger<MtrUserSessionHelper> logger, IImpersonationImportedMethodsHelper impersonationHelper, IWtsMethods wtsMethods)
        {
            this.logger = logger;
            this.impersonation = impersonationHelper;
            this.wtsMethods = wtsMethods;
        }

        /// <summary>
        /// Gets id of the active user session
        /// </summary>
        /// <returns>Active session ID or null in case there is no active session</returns>
        public int? GetActiveSessionId()
        {
            // The handle opened here is released by the outer finally, whatever happens during
            // enumeration.
            nint hServer = wtsMethods.CallWTSOpenServer(Environment.MachineName);
            int? userSessionId = null;

            try
            {
                // Starts at zero so the inner finally frees the array only if enumeration actually
                // allocated one.
                nint pWinSessionInfo = nint.Zero;
                int numSessions = 0;
                try
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Enumerating sessions");
                    }

                    // The 0 and 1 arguments are the reserved value and version of
                    // WTSEnumerateSessions; a nonzero result means pWinSessionInfo now points to
                    // numSessions contiguous WTS_SESSION_INFO records.
                    int result = wtsMethods.CallWTSEnumerateSessions(hServer, 0, 1, ref pWinSessionInfo, ref numSessions);
                    // The record size is the stride for walking the array; with three sessions the
                    // loop reads at offsets 0, dataSize and 2 * dataSize.
                    int dataSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));
                    // A separate cursor is moved so the original pointer stays intact for
                    // WTSFreeMemory.
                    nint currSession = pWinSessionInfo;

                    if (0 != result)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"Querying active session. Existing sessions: {numSessions}");
                        }
                        for (int i = 0; i < numSessions; i++)
                        {
                            try
                            {
                                var si = (NativeMethods.WTS_SESSION_INFO)Marshal.PtrToStructure(currSession, typeof(NativeMethods.WTS_SESSION_INFO));
                                // The cursor advances before the state check, so a skipped record
                                // still moves the walk on to the next one.
                                currSession += dataSize;
                                // Only the first record in the WTSActive state is taken;
                                // disconnected, listening and other states are skipped.
                                if (NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive != si.state)
                                {
                                    continue;
                                }

                                if (logger.IsEnabled(LogLevel.Information))
                                {
                                    logger.LogInformation($"Active session ID: {si.sessionId}");
                                }
                                userSessionId = (int)si.sessionId;
                                break;
                            }
                            catch (Exception exc)
                            {
                                if (logger.IsEnabled(LogLevel.Error))
                                {
                                    // A failure on one record is logged and the loop carries on
                                    // with the next iteration instead of abandoning the search.
                                    logger.LogError(exc, $"Error while querying active session information. Iteration: {i}");
                                }
                            }
                        }

                        // Reached when enumeration succeeded but no record was active; the console
                        // fallback below may still supply an id.
                        if (!userSessionId.HasValue)
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"Failed enumerating windows terminal service sessions.");
                            }
                        }
                    }
                    else
                    {
                        // The error code is read before any further native call can overwrite it.
                        int lastError = Marshal.GetLastWin32Error();
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"Error getting sessions information. ERROR: {lastError}");
                        }
                    }
                }
                finally
                {
                    // Frees the session array on every exit from the inner block, including
                    // exceptions thrown inside the loop.
                    if (pWinSessionInfo != nint.Zero)
                    {
                        wtsMethods.CallWTSFreeMemory(pWinSessionInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the whole enumeration is logged and swallowed, so the method
                // falls through to the console fallback instead of throwing.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex.ToString());
                }
            }
            finally
            {
                // Closes the server handle after the session array has already been freed by the
                // inner finally.
                wtsMethods.CallWTSCloseServer(hServer);
            }

            if (!userSessionId.HasValue)
            {
                // if none of the currently available sessions is active use the console session
                var consoleSession = wtsMethods.CallWTSGetActiveConsoleSessionId();
                // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF, uint.MaxValue here, when no
                // session is attached to the physical console; any other value is used as the
                // session id.
                if (consoleSession != uint.MaxValue)
                {
                    userSessionId = (int)consoleSession;
                }
            }

            if (!userSessionId.HasValue)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Pc has no active session.");
                }
            }

            // The result is the first active WTS session, else the console session, else null.
            return userSessionId;
        }

        /// <summary>
        /// Gets user name of the active user session
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <param name="ignoreRemoteDesktop">Flag that indicates if active remote desktop sessions should be ignored and session should be looked for another one. Default is true</param>
        /// <returns>User name or empty string in case the session is not an active user one</returns>
        public string GetActiveUsername(out int sessionId, bool ignoreRemoteDesktop = true)
        {
            nint hServer = wtsMethods.CallWTSOpenServer(Environment.MachineName);
            // sessionId stays -1 and username empty until a session is chosen; sessionId is set
            // before the name queries, so if those fail for that session and no later one
            // succeeds, the caller gets that session's id with an empty username.
            sessionId = -1;
            string username = string.Empty;
            try
            {
                nint pWinSessionInfo = nint.Zero;
                int numSessions = 0;
                try
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Enumerating sessions");
                    }

                    int result = wtsMethods.CallWTSEnumerateSessions(hServer, 0, 1, ref pWinSessionInfo, ref numSessions);
                    int dataSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));
                    nint currSession = pWinSessionInfo;

                    if (0 != result)
                    {
                        // Sessions whose window station name starts with this prefix in any letter
                        // case, for example "RDP-Tcp#3", are treated as remote desktop sessions.
                        string remoteDesktopSessionName = "RDP-Tcp";
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"Querying active session. Existing sessions: {numSessions}");
                        }
                        for (int i = 0; i < numSessions; i++)
                        {
                            try
                            {
                                var si = (NativeMethods.WTS_SESSION_INFO)Marshal.PtrToStructure(currSession, typeof(NativeMethods.WTS_SESSION_INFO));
                                currSession += dataSize;
                                if (NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive != si.state)
                                {
                                    continue;
                                }

                                // With ignoreRemoteDesktop false the first active session is taken
                                // whatever its station name; a null or empty station name never
                                // counts as remote.
                                if (ignoreRemoteDesktop && !string.IsNullOrEmpty(si.pWinStationName) && si.pWinStationName.StartsWith(remoteDesktopSessionName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    continue;
                                }

                                sessionId = si.sessionId;
                                if (logger.IsEnabled(LogLevel.Information))
                                {
                                    logger.LogInformation($"Active session ID: {si.sessionId}; Name={si.pWinStationName}");
                                }

                                // WTSQuerySessionInformation allocates the result buffer, which
                                // must go back through WTSFreeMemory; a failed query moves on to
                                // the next session.
                                if (!wtsMethods.CallWTSQuerySessionInformation(hServer, si.sessionId, NativeMethods.WTS_INFO_CLASS.WTSUserName, out nint pBuffAllocatedForUserName, out uint bytesReturnedForUserName))
                                {
                                    int lastError = Marshal.GetLastWin32Error();
                                    if (logger.IsEnabled(LogLevel.Information))
                                    {
                                        logger.LogInformation($"Error getting user name info. ERROR: {lastError}");
                                    }
                                    continue;
                                }

                                var userNameFromSessionInfo = Marshal.PtrToStringAnsi(pBuffAllocatedForUserName);
                                // PtrToStringAnsi has already produced a managed string, so the
                                // native buffer can be freed right away.
                                wtsMethods.CallWTSFreeMemory(pBuffAllocatedForUserName);

                                if (!wtsMethods.CallWTSQuerySessionInformation(hServer, si.sessionId, NativeMethods.WTS_INFO_CLASS.WTSDomainName, out nint pBuffAllocatedForDomainName, out uint bytesReturnedForDomainName))
                                {
                                    int lastError = Marshal.GetLastWin32Error();
                                    if (logger.IsEnabled(LogLevel.Information))
                                    {
                                        logger.LogInformation($"Error getting user domain info. ERROR: {lastError}");
                                    }
                                    // A failed domain query also skips to the next session; the
                                    // user name read above for this session is dropped.
                                    continue;
                                }

                                string domainFromSessionInfo = Marshal.PtrToStringAnsi(pBuffAllocatedForDomainName);
                                wtsMethods.CallWTSFreeMemory(pBuffAllocatedForDomainName);

                                username = domainFromSessionInfo + "\\" + userNameFromSessionInfo;
                                break;
                            }
                            catch (Exception exc)
                            {
                                if (logger.IsEnabled(LogLevel.Error))
                                {
                                    logger.LogError(exc, $"Error while querying active session information. Iteration: {i}");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Error code read immediately after the failed enumeration, before other
                        // native calls.
                        int lastError = Marshal.GetLastWin32Error();
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"Error getting processes information. Error: {lastError}");
                        }
                    }
                }
                finally
                {
                    if (pWinSessionInfo != nint.Zero)
                    {
                        // The session array is freed here even when the loop broke out early with
                        // a match.
                        wtsMethods.CallWTSFreeMemory(pWinSessionInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex.ToString());
                }
            }
            finally
            {
                wtsMethods.CallWTSCloseServer(hServer);
            }

            // Empty when enumeration fails, no session qualifies, or the name queries fail for
            // every qualifying session.
            return username;
        }

        /// <summary>
        /// Gets a value indicating whether a user belongs to administrators group
        /// </summary>
        /// <param name="username">User name to be checked</param>
        /// <returns>True in case the user belongs to administrators group otherwise will return false</returns>
        public bool IsUserAnAdministrator(string username)
        {
            // Keeps the text after the last backslash, so "PC01\room1" becomes "room1"; with no
            // backslash LastIndexOf gives -1 and the whole string is kept.
            username = username.Substring(username.LastIndexOf('\\') + 1);
            var machineName = Environment.MachineName;
            // The WinNT provider binds to the local machine's own account database rather than a
            // domain directory.
            using (DirectoryEntry machine = new DirectoryEntry("WinNT://" + machineName))
            {
                // The group name comes from the built-in Administrators SID, so it matches on
                // systems where the group has a localized name; splitting "BUILTIN\Administrators"
                // on the backslash keeps "Administrators".
                string administratorsGroupName = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value.Split('\\').Last();
                using (DirectoryEntry administrators = machine.Children.Find(administratorsGroupName, "Group"))
                {
                    // Invoking Members through ADSI yields the group's member objects, each
                    // wrapped in a DirectoryEntry to read its Name.
                    foreach (object member in (System.Collections.IEnumerable)administrators.Invoke("Members", null))
                    {
                        using (DirectoryEntry entry = new DirectoryEntry(member))
                        {
                            string name = entry.Name;
                            // Only bare names are compared, case-insensitively; since the domain
                            // was removed above, a user matches any member with the same bare name
                            // whatever its domain.
                            if (username.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                    // False when no member matches; exceptions from the directory lookups are not
                    // caught here, so they reach the caller.
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the default ignoreRemoteDesktop of true; when no session qualifies, the membership
        /// check runs on an empty username.
        /// </summary>
        public bool IsActiveSessionAdmin(out int sessionId, out string userName)
        {
            userName = this.GetActiveUsername(out sessionId);
            return IsUserAnAdministrator(userName);
        }

        /// <summary>
        /// Get the token for the specified user session. This token can then be passed to CreateProcessAsUser
        /// to launch a new program in that user session.
        /// </summary>
        /// <param name="phUserToken">Pointer to the user token returned from the windows api</param>
        /// <param name="activeSessionId">The session, which to retireve the user token. If null the active session id will be used</param>
        /// <returns></returns>
        private bool GetSessionUserToken(ref nint phUserToken, int? activeSessionId)
        {
            var bResult = false;
            // Receives the token from WTSQueryUserToken; it is closed in the finally below, and
            // only the duplicate written to phUserToken leaves the method, owned by the caller.
            var userTokenDup = IntPtr.Zero;

            // Get the ID of a session where the user has logged in
            if (!activeSessionId.HasValue)
            {
                // A null session id is resolved here through GetActiveSessionId, including its
                // console-session fallback.
                activeSessionId = GetActiveSessionId();
            }

            if (activeSessionId.HasValue)
            {
                try
                {
                    // A nonzero return means userTokenDup now holds the session user's token.
                    if (0 != wtsMethods.CallWTSQueryUserToken((uint)activeSessionId.Value, ref userTokenDup))
                    {
                        var sa = new SECURITY_ATTRIBUTES();
                        // nLength must hold the structure's size before the structure is passed to
                        // native code.
                        sa.nLength = (uint)Marshal.SizeOf<SECURITY_ATTRIBUTES>(sa);

                        // Desired access 0 asks for the same access as the source token; a primary
                        // token is the kind CreateProcessAsUser accepts.
                        bResult = impersonation.CallDuplicateTokenEx(
                            userTokenDup,
                            0,
                            ref sa,
                            Enums.SECURITY_IMPERSONATION_LEVEL.SecurityDelegation,
                            Enums.TOKEN_TYPE.TokenPrimary,
                            ref phUserToken);

                        if (!bResult)
                        {
                            int lastError = Marshal.GetLastWin32Error();
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"DuplicateToken failed. Error code: {lastError}.");
                            }
                        }
                    }
                    else
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"QueryUserToken failed. Error code: {lastError}.");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Failed to get user token. Error: " + e.Message + ".");
                    }
                }
                finally
                {
                    // The source token is closed whether duplication succeeded, failed or threw.
                    if (userTokenDup != IntPtr.Zero)
                    {
                        impersonation.CallCloseHandle(userTokenDup);
                    }
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("There is no active session.");
                }
            }

            // False when there is no session, the token query or duplication fails, or an
            // exception was caught.
            return bResult;
        }

        public bool RunAsActiveSessionUser(string appPath, string args, string processName, out int processId,
            int? activeSessionId = null, uint? timeInSecondsToWaitFor = null)
        {
            // Passes waitForProcResult false, so this overload never waits for the child and
            // timeInSecondsToWaitFor has no effect through it.
            ProcResult pr = this.RunAsActiveSessionUserWithProcResult(appPath, args, processName, out processId, activeSessionId, timeInSecondsToWaitFor, false);
            return pr.successfullySpawned;
        }

        /// <summary>
        /// This function gets the active session for the user and spawns the executable in this user session
        /// </summary>
        /// <param name="appPath">Executable path without arguments</param>
        /// <param name="args">Command line arguments</param>
        /// <param name="processId">Process id of the spawned process</param>
        /// <param name="activeSessionId">The session id to run the executable as user in. if null the active session id will be retrieved and used</param>
        /// <param name="waitForProcResult">Whether to wait for the spawned process to finish and read its exit code</param>
        /// <returns>Result holding whether the process was spawned successfully and its exit code</returns>
        public ProcResult RunAsActiveSessionUserWithProcResult(string appPath, string args, string processName, out int processId,
            int? activeSessionId = null, uint? timeInSecondsToWaitFor = null, bool waitForProcResult = false)
        {
            // These defaults are returned untouched when appPath is null, no session is found, or
            // the path resolves to an empty string.
            processId = -1;
            ProcResult result;
            result.exitCode = 0;
            result.successfullySpawned = false;

            if (null != appPath)
            {
                if (!activeSessionId.HasValue)
                {
                    // Resolving the session once here and passing it on keeps GetSessionUserToken
                    // from querying again.
                    activeSessionId = GetActiveSessionId();
                }

                if (activeSessionId.HasValue)
                {
                    // Produces the lowercased, environment-expanded executable path used both as
                    // the application name and inside the command line.
                    string actualPath = this.GetPathWithoutArguments(appPath);
                    if (!string.IsNullOrEmpty(actualPath))
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("resolved path = " + actualPath);
                        }

                        // The path is quoted so spaces in it are not read as argument separators,
                        // e.g. "c:\my tools\app.exe" -q.
                        string commandLine = GetCommandLine(actualPath, args);
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Command line = " + commandLine);
                        }

                        var si = new STARTUPINFO();
                        si.wShowWindow = (short)Enums.WindowState.SW_HIDE;
                        // winsta0\default names the interactive window station and its default
                        // desktop, so the child lands on the user's desktop rather than the
                        // service's.
                        si.lpDesktop = "winsta0\\default";

                        var pi = new PROCESS_INFORMATION();

                        var phUserToken = IntPtr.Zero;
                        // CREATE_UNICODE_ENVIRONMENT matches the Unicode block produced by
                        // CreateEnvironmentBlock; CREATE_NO_WINDOW keeps a console child from
                        // opening a console window.
                        var dwCreationFlags = (uint)(Enums.CreateProcessFlags.CREATE_NO_WINDOW | Enums.CreateProcessFlags.CREATE_UNICODE_ENVIRONMENT);
                        var pEnv = IntPtr.Zero;

                        try
                        {
                            if (GetSessionUserToken(ref phUserToken, activeSessionId))
                            {
                                // Builds the environment block from the user's token; it is
                                // destroyed in the finally below.
                                if (impersonation.CallCreateEnvironmentBlock(ref pEnv, phUserToken, waitForProcResult))
                                {
                                    // cb must be the structure size before STARTUPINFO is passed
                                    // to CreateProcessAsUser.
                                    si.cb = (uint)Marshal.SizeOf<STARTUPINFO>(si);

                                    SECURITY_ATTRIBUTES saProcess = new SECURITY_ATTRIBUTES();
                                    saProcess.nLength = (uint)Marshal.SizeOf<SECURITY_ATTRIBUTES>(saProcess);

                                    SECURITY_ATTRIBUTES saThread = new SECURITY_ATTRIBUTES();
                                    saThread.nLength = (uint)Marshal.SizeOf<SECURITY_ATTRIBUTES>(saThread);

                                    // Handles are not inherited, and a null current directory
                                    // makes the child start in this process's current directory.
                                    if (impersonation.CallCreateProcessAsUser(phUserToken, actualPath, commandLine,
                                            ref saProcess, ref saThread, false, dwCreationFlags, pEnv,
                                            null, ref si, out pi))
                                    {
                                        result.successfullySpawned = true;
                                        // processId is set only on successful creation; every
                                        // failure path leaves it at -1.
                                        processId = (int)pi.dwProcessId;
                                        if (logger.IsEnabled(LogLevel.Information))
                                        {
                                            logger.LogInformation($"Process has been started. ProcessId: {pi.dwProcessId}");
                                        }
                                    }
                                    else
                                    {
                                        result.successfullySpawned = false;
                                        int lastError = Marshal.GetLastWin32Error();
                                        if (logger.IsEnabled(LogLevel.Information))
                                        {
                                            logger.LogInformation("CreateProcessAsUser failed.  Error Code -" + lastError);
                                        }
                                    }
                                }
                                else
                                {
                                    result.successfullySpawned = false;
                                    int lastError = Marshal.GetLastWin32Error();
                                    if (logger.IsEnabled(LogLevel.Information))
                                    {
                                        logger.LogInformation($"CreateEnvironmentBlock failed. Error Code: {lastError}");
                                    }
                                }
                            }
                            else
                            {
                                result.successfullySpawned = false;
                                int lastError = Marshal.GetLastWin32Error();
                                if (logger.IsEnabled(LogLevel.Information))
                                {
                                    logger.LogInformation($"GetSessionUserToken failed. Error Code: {lastError}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result.successfullySpawned = false;
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError(ex.Message);
                            }
                        }
                        finally
                        {
                            // The user token, environment block and thread handle are released
                            // first; the process handle stays open because the wait and exit-code
                            // calls below need it.
                            if (phUserToken != IntPtr.Zero)
                            {
                                impersonation.CallCloseHandle(phUserToken);
                            }

                            if (pEnv != IntPtr.Zero)
                            {
                                impersonation.CallDestroyEnvironmentBlock(pEnv);
                            }

                            if (pi.hThread != IntPtr.Zero)
                            {
                                impersonation.CallCloseHandle(pi.hThread);
                            }

                            if (waitForProcResult)
                            {
                                // Without a time limit, uint.MaxValue as the timeout means INFINITE,
                                // so this blocks until the child exits. A return of uint.MaxValue is WAIT_FAILED.
                                uint waitMilliseconds = timeInSecondsToWaitFor.HasValue
                                    ? (uint)Math.Min((ulong)timeInSecondsToWaitFor.Value * 1000, uint.MaxValue)
                                    : uint.MaxValue;
                                // The timeout is computed in ulong and clamped: 30 seconds gives
                                // 30000 ms, while 5,000,000 seconds (5,000,000,000 ms) clamps to
                                // uint.MaxValue and waits without limit. A plain timeout is not
                                // treated as failure, so the exit code read next can be
                                // STILL_ACTIVE (259).
                                if (uint.MaxValue == wtsMethods.CallWaitForSingleObject(pi.hProcess, waitMilliseconds))
                                {
                                    int lastError = Marshal.GetLastWin32Error();
                                    if (logger.IsEnabled(LogLevel.Information))
                                    {
                                        logger.LogInformation($"WaitForSingleObject failed. Error Code: {lastError}");
                                    }
                                    // Marks the call as failed although the process was created,
                                    // so the caller can see false together with a valid processId.
                                    result.successfullySpawned = false;
                                }
                                else if (!wtsMethods.CallGetExitCodeProcess(pi.hProcess, out result.exitCode))
                                {
                                    int lastError = Marshal.GetLastWin32Error();
                                    if (logger.IsEnabled(LogLevel.Information))
                                    {
                                        logger.LogInformation($"GetExitCodeProcess failed. Error Code: {lastError}");
                                    }
                                    result.successfullySpawned = false;
                                }
                            }

                            // The process handle is closed last, after any wait and exit-code
                            // read.
                            if (pi.hProcess != IntPtr.Zero)
                            {
                                impersonation.CallCloseHandle(pi.hProcess);
                            }
                        }
                    }
                }
            }

            // exitCode remains 0 unless the wait path ran and GetExitCodeProcess filled it.
            return result;
        }

        private string GetPathWithoutArguments(string fullpath)
        {
            // Any exception below leaves this value in place, so the input comes back unchanged.
            string pathWithoutArguments = fullpath;

            try
            {
                //trim '"' from start/end of the main executable path to get the folder path to work with
                string applicationToRun = Environment.ExpandEnvironmentVariables(fullpath.Trim(new char[] { '\"', ' ', '\'', '\\' }))
                    .ToLowerInvariant()
                    .Replace("//", "-")
                    .Replace('/', '-');

                // The text has been trimmed of quotes, spaces and backslashes at both ends,
                // expanded, lowercased, and had slashes turned into hyphens; for C:\Tools\app.exe
                // -quiet the directory is c:\tools and the file name app.exe -quiet.
                string dirpath = Path.GetDirectoryName(applicationToRun);
                string filename = Path.GetFileName(applicationToRun);
                // Matches a name, a dot, an extension and the whitespace after it; for app.exe
                // -quiet the match is "app.exe " with its trailing space, which cuts off the
                // arguments.
                string strippedFilename = Regex.Match(filename, @"([A-Za-z0-9\-+=\s\.!%&$@{}\[\]'_])+\.([A-Za-z0-9\-+=!%&$@{}\[\]'_])+\s", RegexOptions.IgnoreCase).Value;
                if (strippedFilename == "")
                {
                    // No match means no whitespace followed an extension, so the file name is
                    // taken as it stands.
                    strippedFilename = filename;
                }
                else
                {
                    // Drops the single whitespace character the pattern required at the end.
                    strippedFilename = strippedFilename.Substring(0, strippedFilename.Length - 1);
                }

                // Completing the example, c:\tools and app.exe combine to c:\tools\app.exe.
                pathWithoutArguments = Path.Combine(dirpath, strippedFilename);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Fail to read from the path + " + fullpath);
                }
            }
            return pathWithoutArguments;
        }

        /// <summary>
        /// Wraps the path in double quotes unless a quote is already at that end, then appends a
        /// space and args; c:\tools\app.exe with -x 1 gives "c:\tools\app.exe" -x 1, and an empty
        /// path gives an empty string.
        /// </summary>
        private static string GetCommandLine(string appPath, string args)
        {
            string commandLine = string.Empty;
            if (!string.IsNullOrEmpty(appPath))
            {
                StringBuilder sb = new StringBuilder();
                if (!appPath.StartsWith('"'))
                {
                    sb.Append("\"");
                }

                sb.Append(appPath);
                if (!appPath.EndsWith('"'))
                {
                    sb.Append("\"");
                }

                if (!string.IsNullOrEmpty(args))
                {
                    sb.Append($" {args}");
                }

                commandLine = sb.ToString();
            }

            return commandLine;
        }
    }
}
