using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

/// <summary>
/// Configuration for post-install operations.
/// </summary>
public record PostInstallConfig
{
    /// <summary>
    /// Whether to skip starting Lens Desktop after installation.
    /// </summary>
    public bool DontStartLens { get; init; }

    /// <summary>
    /// The session ID to start Lens Desktop in, if applicable.
    /// </summary>
    public int StartLensForSessionId { get; init; }
}

// Exit codes https://learn.microsoft.com/en-us/windows/win32/msi/error-codes :
// 0 -> ERROR_SUCCESS
// 1641 -> ERROR_SUCCESS_REBOOT_INITIATED. The installation completed successfully, and a reboot has been initiated.
// 3010 -> ERROR_SUCCESS_REBOOT_REQUIRED. The installation completed successfully, and a reboot is required to complete the installation.
// If you run MSI in GUI mode, it returns the user choice (1 -> OK, 2 -> Cancel) instead of the installation status.

/// <summary>
/// Implementation of <see cref="ILensDesktopInstaller"/>.
/// </summary>
public class LensDesktopInstaller : ILensDesktopInstaller
{
    private ILogger<LensDesktopInstaller> logger;
    private IProcess process;

    public LensDesktopInstaller(ILogger<LensDesktopInstaller> logger, IProcess process)
    {
        this.logger = logger;
        this.process = process;
    }

    public bool Install(string installable, PostInstallConfig config, CancellationToken cancellationToken)
    {
        // /qn runs with no UI, so the exit code is the install result rather than a dialog choice;
        // /norestart keeps msiexec from rebooting, and reboot-required 3010 still counts as
        // success below.
        string silentMode = "/qn /norestart";
        // STARTAPPS=0 when the caller asks not to start Lens Desktop; otherwise the session id
        // tells the package which user session to start it in.
        string startApps = config.DontStartLens ? "STARTAPPS=0" : $"STARTAPPFORSESSIONID={config.StartLensForSessionId}";

        process.StartInfo.FileName = "msiexec.exe";

        // https://learn.microsoft.com/en-us/windows/win32/msi/command-line-options
        // https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options
        process.StartInfo.Arguments = $"/i \"{installable}\" {silentMode} {startApps}";

        process.StartInfo.UseShellExecute = false;

        process.Start();
        // Blocks with no timeout until msiexec exits, so the exit code read next is the finished
        // installation's.
        process.WaitForExit();

        logger.LogInformation("Lens Desktop installer returned exit code: {ExitCode}", process.ExitCode);

        // See if exit code is one of the good ones.
        bool success = process.ExitCode is 0 or 1641 or 3010;
        return success;
    }
}
