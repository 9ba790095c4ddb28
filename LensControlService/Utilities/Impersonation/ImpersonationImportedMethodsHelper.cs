/*
 * Exposes six Win32 functions from kernel32, userenv and advapi32 through instance methods. Each
 * method passes its arguments straight to the native function of the same name and returns that
 * function's BOOL result as a bool. The native declarations stay private, so other code reaches
 * them only through the IImpersonationImportedMethodsHelper interface this class implements. No
 * method checks or converts arguments, and none throws on a false result, so callers must test the
 * return value. The class keeps no state, so any handle or environment block it hands out belongs
 * to the caller until the caller releases it.
 */
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation
{
    public class ImpersonationImportedMethodsHelper : IImpersonationImportedMethodsHelper
    {
        /// <summary>
        /// SetLastError = true keeps the Win32 error code of a failed call so it can be read
        /// afterwards with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("userenv.dll", SetLastError = true)]
        static extern bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref Structs.SECURITY_ATTRIBUTES lpProcessAttributes, ref Structs.SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref Structs.STARTUPINFO lpStartupInfo, out Structs.PROCESS_INFORMATION lpProcessInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref Structs.SECURITY_ATTRIBUTES lpTokenAttributes, Enums.SECURITY_IMPERSONATION_LEVEL impersonationLevel, Enums.TOKEN_TYPE tokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);

        public bool CallCloseHandle(nint hObject)
        => CloseHandle(hObject);

        /// <summary>
        /// On success lpEnvironment receives a new block that the caller owns and must release
        /// through CallDestroyEnvironmentBlock once it is no longer needed.
        /// </summary>
        public bool CallCreateEnvironmentBlock(ref nint lpEnvironment, nint hToken, bool bInherit)
        => CreateEnvironmentBlock(ref lpEnvironment, hToken, bInherit);

        public bool CallCreateProcessAsUser(nint hToken, string lpApplicationName, string lpCommandLine, ref Structs.SECURITY_ATTRIBUTES lpProcessAttributes, ref Structs.SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment, string lpCurrentDirectory, ref Structs.STARTUPINFO lpStartupInfo, out Structs.PROCESS_INFORMATION lpProcessInformation)
        => CreateProcessAsUser(hToken, lpApplicationName, lpCommandLine, ref lpProcessAttributes, ref lpThreadAttributes, bInheritHandles, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);

        public bool CallDestroyEnvironmentBlock(nint lpEnvironment)
         => DestroyEnvironmentBlock(lpEnvironment);

        public bool CallDuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, ref Structs.SECURITY_ATTRIBUTES lpTokenAttributes, Enums.SECURITY_IMPERSONATION_LEVEL impersonationLevel, Enums.TOKEN_TYPE tokenType, ref nint phNewToken)
         => DuplicateTokenEx(hExistingToken, dwDesiredAccess, ref lpTokenAttributes, impersonationLevel, tokenType, ref phNewToken);

        /// <summary>
        /// On success tokenHandle receives an open handle, which stays open until it is passed to
        /// CallCloseHandle.
        /// </summary>
        public bool CallOpenProcessToken(nint processHandle, uint desiredAccess, ref nint tokenHandle)
        => OpenProcessToken(processHandle, desiredAccess, ref tokenHandle);       
    }
}
