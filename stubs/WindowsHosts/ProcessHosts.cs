// Stand-ins for the Windows account and for starting a program in the user's session (WTS/CreateProcessAsUser), which UiAppStarter (018) uses to start the pairing window (030); missing off Windows (README).
using System.Diagnostics;
using LensControlService.Utilities.Impersonation;

namespace WindowsHosts;

/// <summary>
/// Root stands for the SYSTEM account that the service runs as; anyone else is MACHINE\user.
/// </summary>
public class WindowsIdentityHost : IWindowsIdentity
{
    public string GetCurrentName => Environment.IsPrivilegedProcess ? @"NT AUTHORITY\SYSTEM" : $@"{Environment.MachineName}\{Environment.UserName}";
}

/// <summary>
/// Starts ProcessCommandLine with each of Parameters as one argument, here as this user.
/// </summary>
public class ProcessServicesHost : IProcessServices
{
    public bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args)
    {
        var startInfo = new ProcessStartInfo(args.ProcessCommandLine);
        foreach (var parameter in args.Parameters ?? [])
            startInfo.ArgumentList.Add(parameter);
        try
        {
            using var process = Process.Start(startInfo);
            return process != null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
