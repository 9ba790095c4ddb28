/*
 * Declares the Win32 surface used to start a process in a user's session. One interface has a
 * method for each native call, another starts a process from StartProcessAsCurrentUserArgs, and a
 * third reads the current account. The structs and enums below are the shapes those calls take.
 * The structs use sequential layout so their fields match native memory in declared order. Handles
 * and pointers travel as nint.
 */
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation
{
    /// <summary>
    /// The Win32 calls that start a process in a user's session.
    /// </summary>
    public interface IImpersonationImportedMethodsHelper
    {
        bool CallCloseHandle(nint hObject);
        bool CallCreateEnvironmentBlock(ref nint lpEnvironment, nint hToken, bool bInherit);
        /// <summary>
        /// The attribute and startup structs go in by ref, and the new process's handles and ids
        /// come back in the out struct.
        /// </summary>
        bool CallCreateProcessAsUser(nint hToken, string lpApplicationName, string lpCommandLine, ref Structs.SECURITY_ATTRIBUTES lpProcessAttributes, ref Structs.SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment, string lpCurrentDirectory, ref Structs.STARTUPINFO lpStartupInfo, out Structs.PROCESS_INFORMATION lpProcessInformation);
        bool CallDestroyEnvironmentBlock(nint lpEnvironment);
        /// <summary>
        /// The new token's handle is written back through phNewToken, and the level and type come
        /// from the Enums namespace.
        /// </summary>
        bool CallDuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, ref Structs.SECURITY_ATTRIBUTES lpTokenAttributes, Enums.SECURITY_IMPERSONATION_LEVEL impersonationLevel, Enums.TOKEN_TYPE tokenType, ref nint phNewToken);
        bool CallOpenProcessToken(nint processHandle, uint desiredAccess, ref nint tokenHandle);
    }

    public interface IProcessServices
    {
        bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args);
    }

    public interface IWindowsIdentity
    {
        /// <summary>
        /// The account this process runs as, DOMAIN\name.
        /// </summary>
        string GetCurrentName { get; }
    }

    /// <summary>
    /// Reads the Windows account; off Windows it throws PlatformNotSupportedException.
    /// </summary>
    public class WindowsIdentity : IWindowsIdentity
    {
        public string GetCurrentName => System.Security.Principal.WindowsIdentity.GetCurrent().Name;
    }
}

namespace LensControlService.Utilities.Impersonation.Structs
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Under the Win32 convention, nLength must hold this struct's size in bytes before the
        /// struct is passed.
        /// </summary>
        public uint nLength;
        public nint lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    /// <summary>
    /// CharSet.Unicode marshals the string fields as UTF-16 pointers, as the wide Win32 calls
    /// expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// Under the Win32 convention, cb must hold this struct's size in bytes before the struct
        /// is passed.
        /// </summary>
        public uint cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}

namespace LensControlService.Utilities.Impersonation.Enums
{
    /// <summary>
    /// The members take 0 to 3 in declared order, the values Win32 uses.
    /// </summary>
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    public enum TOKEN_TYPE
    {
        /// <summary>
        /// Starting at 1 makes TokenImpersonation 2, the Win32 numbering.
        /// </summary>
        TokenPrimary = 1,
        TokenImpersonation
    }

    public enum WindowState
    {
        SW_HIDE = 0
    }

    /// <summary>
    /// As flags, the values can be combined with |; CREATE_UNICODE_ENVIRONMENT marks the
    /// environment block as UTF-16.
    /// </summary>
    [Flags]
    public enum CreateProcessFlags : uint
    {
        CREATE_UNICODE_ENVIRONMENT = 0x00000400,
        CREATE_NO_WINDOW = 0x08000000
    }
}
