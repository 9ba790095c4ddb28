/*
 * Starts a program in an interactive user's session by borrowing that user's access token.
 * StartProcessAsCurrentUser checks that the file exists and picks a user process, an explorer
 * instance if none is given. GetPrimaryToken turns that process's token into a primary token,
 * GetEnvironmentBlock builds the user's environment from it, and LaunchProcess calls
 * CreateProcessAsUser on the interactive desktop. The token and environment calls go through the
 * injected helper, and the token and environment block are released in a finally block whatever
 * the outcome.
 */
using LensControlService.Utilities.DeviceStructures;
using LensControlService.Utilities.Device;
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Win32;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using LensControlService.Utilities.Impersonation.Enums;
using LensControlService.Utilities.Impersonation.Structs;
using ComponentModel = System.ComponentModel;
using Process = System.Diagnostics.Process;

namespace LensControlService.Utilities.Impersonation;

public class WindowsProcessServices : IProcessServices
{
    /// <summary>
    /// CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock returns a Unicode block;
    /// without it CreateProcessAsUser would read the block as ANSI text.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const int GENERIC_ALL_ACCESS = 0x10000000;
    private const int STARTF_FORCEONFEEDBACK = 0x00000040;
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const short SW_SHOW = 5;
    private const uint TOKEN_ASSIGN_PRIMARY = 0x00000001;
    private const uint TOKEN_DUPLICATE = 0x00000002;
    private const uint TOKEN_QUERY = 0x00000008;
    private readonly ILogger<WindowsProcessServices> logger;
    private readonly IStaticProcess staticProcess;
    private readonly IImpersonationImportedMethodsHelper impersonationImportedMethodsHelper;
    private readonly IFileSystem fileSystem;

    public WindowsProcessServices(ILogger<WindowsProcessServices> logger, IStaticProcess staticProcess,
        IImpersonationImportedMethodsHelper impersonationImportedMethodsHelper, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.staticProcess = staticProcess;
        this.impersonationImportedMethodsHelper = impersonationImportedMethodsHelper;
        this.fileSystem = fileSystem;
    }

    /// <summary>
    /// Returns false without launching when the path is not an existing file, no user process is
    /// found or no token is obtained; a CreateProcessAsUser failure is caught, logged and also
    /// gives false.
    /// </summary>
    public bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args)
    {
        if (!fileSystem.FileExists(args.ProcessCommandLine))
        {
            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("Need full path for the process, file doesn't exists " + args.ProcessCommandLine);
            return false;
        }

        var resultValue = false;
        if (args.UserProcess == null)
        {
            // The first explorer process returned supplies the user identity, and it is stored
            // back into args.
            var explorer = staticProcess.GetProcessesByName("explorer");
            if (explorer.Any()) args.UserProcess = explorer[0];
        }

        if (args.UserProcess != null)
        {
            var primaryToken = GetPrimaryToken(args.UserProcess);
            if (primaryToken != IntPtr.Zero)
            {
                var environmentBlock = IntPtr.Zero;
                try
                {
                    environmentBlock = GetEnvironmentBlock(primaryToken);
                    // Quoted so spaces in the path stay one argument: C:\Program Files\App\a.exe
                    // with parameters -x and 1 becomes "C:\Program Files\App\a.exe" -x 1.
                    var quotedProcessPath = "\"" + args.ProcessCommandLine + "\"";
                    var applicationProcessCommandLine =
                        args.Parameters is {Length: > 0}
                            ? quotedProcessPath + " " + string.Join(" ", args.Parameters)
                            : quotedProcessPath;

                    resultValue = LaunchProcess(applicationProcessCommandLine, args.ProcessWorkingDirectory,
                        primaryToken, environmentBlock);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error)) logger.LogError(ex.ToString());
                }
                finally
                {
                    // The environment block is freed only if one was created, while the token
                    // handle is closed in every case.
                    if (environmentBlock != IntPtr.Zero)
                        impersonationImportedMethodsHelper.CallDestroyEnvironmentBlock(environmentBlock);
                    impersonationImportedMethodsHelper.CallCloseHandle(primaryToken);
                }
            }
        }

        return resultValue;
    }

    /// <summary>
    /// On failure, logs the error and returns IntPtr.Zero, which CreateProcessAsUser treats as no
    /// block, giving the child the service's own environment; false means the block holds the
    /// user's variables without inheriting the service's.
    /// </summary>
    private IntPtr GetEnvironmentBlock(IntPtr token)
    {
        var environmentBlock = IntPtr.Zero;
        if (!impersonationImportedMethodsHelper.CallCreateEnvironmentBlock(ref environmentBlock, token, false))
            if (logger.IsEnabled(LogLevel.Error))
                logger?.LogError("CreateEnvironmentBlock Error: {0}", Marshal.GetLastWin32Error());
        return environmentBlock;
    }

    /// <summary>
    /// Opens the process token with duplicate rights only, duplicates it as a primary token, and
    /// closes the first handle at once. Returns IntPtr.Zero after logging on any failure; a nonzero
    /// token belongs to the caller, who must close it.
    /// </summary>
    private IntPtr GetPrimaryToken(Process process)
    {
        var primaryToken = IntPtr.Zero;
        var impersonationToken = IntPtr.Zero;
        var resultValue = impersonationImportedMethodsHelper.CallOpenProcessToken(process.Handle,
            TOKEN_DUPLICATE, ref impersonationToken);
        if (resultValue)
        {
            try
            {
                var sa = new SECURITY_ATTRIBUTES();
                sa.nLength = (uint) Marshal.SizeOf(sa);
                // A primary token is required here because CreateProcessAsUser accepts only
                // primary tokens.
                resultValue = impersonationImportedMethodsHelper.CallDuplicateTokenEx(impersonationToken,
                    TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE, ref sa,
                    SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, TOKEN_TYPE.TokenPrimary, ref primaryToken);
            }
            finally
            {
                impersonationImportedMethodsHelper.CallCloseHandle(impersonationToken);
            }

            if (!resultValue)
                if (logger.IsEnabled(LogLevel.Error))
                    logger?.LogError("DuplicateTokenEx Error: {0}", Marshal.GetLastWin32Error());
        }
        else
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger?.LogError("OpenProcessToken Error: {0}", Marshal.GetLastWin32Error());
        }

        return primaryToken;
    }

    private bool LaunchProcess(string commandLine, string workingDirectory, IntPtr token, IntPtr environmentBlock)
    {
        var startupInfo = new STARTUPINFO();
        // cb must hold the structure's size for the call to accept it, and the nLength fields
        // below follow the same rule.
        startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
        // WinSta0\Default is the interactive desktop, so the window appears to the signed-in user;
        // it is shown with SW_SHOW and the startup feedback cursor forced on.
        startupInfo.lpDesktop = "WinSta0\\Default";
        startupInfo.dwFlags = STARTF_FORCEONFEEDBACK | STARTF_USESHOWWINDOW;
        startupInfo.wShowWindow = SW_SHOW;

        var processSecurity = new SECURITY_ATTRIBUTES();
        processSecurity.nLength = (uint) Marshal.SizeOf(processSecurity);

        var threadSecurity = new SECURITY_ATTRIBUTES();
        threadSecurity.nLength = (uint) Marshal.SizeOf(threadSecurity);
        var resultValue = impersonationImportedMethodsHelper.CallCreateProcessAsUser(token, null, commandLine,
            ref processSecurity, ref threadSecurity, false, CREATE_UNICODE_ENVIRONMENT, environmentBlock,
            workingDirectory, ref startupInfo, out _);

        // The error is logged and thrown as Win32Exception with the same code, so the method only
        // ever returns true.
        if (!resultValue)
        {
            var lastWin32Error = Marshal.GetLastWin32Error();
            if (logger.IsEnabled(LogLevel.Error)) logger?.LogError("CreateProcessAsUser Error: {0}", lastWin32Error);
            throw new ComponentModel.Win32Exception(lastWin32Error);
        }

        return resultValue;
    }
}
