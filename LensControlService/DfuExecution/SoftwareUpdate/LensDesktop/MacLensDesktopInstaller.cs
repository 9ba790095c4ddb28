using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

/// <summary>
/// Provides functionality to install the Lens Desktop on a macOS system.
/// </summary>
public class MacLensDesktopInstaller : ILensDesktopInstaller
{
    protected ILogger<MacLensDesktopInstaller> logger;
    private readonly IServiceProvider serviceProvider;
    private readonly IStaticProcess staticProcess;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Captures the volume name, e.g. "/Volumes/Lens Desktop 4.1.0" yields "Lens Desktop 4.1.0".
    /// The version needs three or four numeric parts, so "Lens Desktop 4.1" does not match.
    /// </summary>
    private const string MountPointRegex = @"(Lens Desktop \d+(?:\.\d+){2,3})";
    private const string VOLS = "/Volumes/";

    /// <summary>
    /// Initializes a new instance of the <see cref="MacLensDesktopInstaller"/> class.
    /// </summary>
    /// <param name="serviceProvider">The service provider for dependency injection.</param>
    /// <param name="staticProcess">The static process wrapper.</param>
    public MacLensDesktopInstaller(IServiceProvider serviceProvider, IStaticProcess staticProcess)
    {
        this.serviceProvider = serviceProvider;
        this.staticProcess = staticProcess;
        logger = this.serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<MacLensDesktopInstaller>();
        fileSystem = this.serviceProvider.GetRequiredService<IFileSystem>();
    }

    /// <summary>
    /// Installs or queues to install the specified installer.
    /// </summary>
    /// <param name="installable">The path to the installable file (DMG).</param>
    /// <param name="config">The post-install configuration.</param>
    /// <param name="gracefulShutdownToken">The token to monitor for cancellation requests.</param>
    /// <returns>True if the installation was successful; otherwise, false.</returns>
    public bool Install(string installable, PostInstallConfig config, CancellationToken gracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"Preparing to install {installable}");
        }

        ProcessResults dmgResult = MountDmg(installable, gracefulShutdownToken).Result;
        if (dmgResult.exitCode != 0)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"DMG mount failed with exit code {dmgResult.exitCode}: {dmgResult.stdError}");
            }

            return false;
        }

        // The volume name is parsed from the hdiutil output. If no line matched, it is empty, and
        // UnmountDmg then refuses to detach.
        var mountedVolumeName = dmgResult.result;
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"Install target DMG mount point: {mountedVolumeName}");
        }

        // The finally block detaches the volume whether the install succeeds, fails or throws. An
        // unmount failure is only logged and never changes the returned value.
        try
        {
            ProcessResults pkgResult = InstallPkg(mountedVolumeName, string.Empty, gracefulShutdownToken).Result;
            if (pkgResult.exitCode != 0)
            {
                // Falls back to standard output when standard error is empty, since the visual
                // install path redirects neither stream.
                string error = string.IsNullOrWhiteSpace(pkgResult.stdError) ? pkgResult.stdOutput : pkgResult.stdError;
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Install of PKG failed with exit code {pkgResult.exitCode}: {error}");
                }

                return false;
            }

            return true;
        }
        finally
        {
            ProcessResults unmountResult = UnmountDmg(mountedVolumeName, gracefulShutdownToken).Result;
            if (unmountResult.exitCode != 0 && logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"Attempt to unmount installable volume failed with exit code {unmountResult.exitCode}: {unmountResult.stdError}");
            }
        }
    }

    /// <summary>
    /// Mounts the specified DMG file as a read-only volume.
    /// </summary>
    /// <param name="dmgPath">The path to the DMG file.</param>
    /// <param name="gracefulShutdownToken">Token to monitor for cancellation requests.</param>
    /// <returns>Process results whose result holds the name of the mounted volume.</returns>
    [ExcludeFromCodeCoverage]
    protected virtual async Task<ProcessResults> MountDmg(string dmgPath, CancellationToken gracefulShutdownToken)
    {
        // -nobrowse keeps the volume out of Finder, and isMountPoint makes ProcessExecutor extract
        // the volume name from the output.
        return await ProcessExecutor("hdiutil", $"attach \"{dmgPath}\" -nobrowse -readonly", gracefulShutdownToken, true);
    }

    /// <summary>
    /// Opens the PKG installer found on the mounted volume and waits for the installer to close.
    /// </summary>
    /// <param name="mountPoint">The name of the mounted volume.</param>
    /// <param name="quietArgs">Additional installer arguments.</param>
    /// <param name="gracefulShutdownToken">Token to monitor for cancellation requests.</param>
    /// <returns>Process results containing exit code, output, and error strings.</returns>
    [ExcludeFromCodeCoverage]
    protected virtual async Task<ProcessResults> InstallPkg(string mountPoint, string quietArgs, CancellationToken gracefulShutdownToken)
    {
        string pkgDir = Path.Combine(VOLS, mountPoint);
        // Only the first .pkg found is used. Enumeration order is not guaranteed, so the volume is
        // expected to hold exactly one.
        string pkgPath = fileSystem.EnumerateFiles(pkgDir, "*.pkg").FirstOrDefault();
        if (pkgPath == null)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"No .pkg file found in the mounted volume: {pkgDir}");
            }

            // Exit code 1 reports the missing package, so Install treats it like a failed install.
            return new()
            {
                exitCode = 1,
                stdError = $"No .pkg file found in the mounted volume: {pkgDir}",
            };
        }

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"Found pkg file: {pkgPath}. Starting installation...");
        }

        // The exit code is that of open, which hands the package to the Installer app and returns.
        // Completion is judged by ProcessExecutor waiting until no Installer process remains.
        return await ProcessExecutor("open", $"\"{pkgPath}\"", gracefulShutdownToken, false, true);
    }

    /// <summary>
    /// Unmounts the specified DMG volume.
    /// </summary>
    /// <param name="mountPoint">The name of the mounted volume.</param>
    /// <param name="gracefulShutdownToken">Token to monitor for cancellation requests.</param>
    /// <returns>Process results containing exit code, output, and error strings.</returns>
    [ExcludeFromCodeCoverage]
    protected virtual async Task<ProcessResults> UnmountDmg(string mountPoint, CancellationToken gracefulShutdownToken)
    {
        // Only a name matching the Lens Desktop pattern is detached, so an empty or unrelated name
        // never reaches hdiutil detach.
        if (string.IsNullOrEmpty(mountPoint) || !Regex.IsMatch(mountPoint, MountPointRegex))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("No valid mount point for detach");
            }

            return new()
            {
                exitCode = 1,
                stdError = $"No valid mount point for detach: {mountPoint}",
            };
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"Unmounting DMG from {mountPoint}");
        }

        return await ProcessExecutor("hdiutil", $"detach \"/Volumes/{mountPoint}\"", gracefulShutdownToken);
    }

    /// <summary>
    /// Executes a process with the specified file name and arguments, handling output and error data.
    /// Can optionally handle mount point detection and visual installer processes.
    /// </summary>
    /// <param name="fileName">The file or executable to run.</param>
    /// <param name="arguments">The arguments passed to the executable.</param>
    /// <param name="gracefulShutdownToken">Token to monitor for cancellation requests.</param>
    /// <param name="isMountPoint">Indicates if the process is a DMG mount operation.</param>
    /// <param name="isVisual">Indicates if the process starts a visual installer.</param>
    /// <returns>Process results containing exit code, output, and error strings.</returns>
    [ExcludeFromCodeCoverage]
    private async Task<ProcessResults> ProcessExecutor(string fileName, string arguments, CancellationToken gracefulShutdownToken, bool isMountPoint = false, bool isVisual = false)
    {
        StringBuilder result = new StringBuilder();
        StringBuilder errors = new StringBuilder();
        StringBuilder output = new StringBuilder();

        IProcess process = serviceProvider.GetRequiredService<IProcess>();

        process.StartInfo.FileName = fileName;
        process.StartInfo.Arguments = arguments;
        // Shell execution and stream redirection cannot be combined, so visual runs use the shell
        // and capture no output.
        process.StartInfo.UseShellExecute = isVisual;
        process.StartInfo.RedirectStandardOutput = !isVisual;
        process.StartInfo.RedirectStandardError = !isVisual;

        process.OutputDataReceived += (sender, outputData) =>
        {
            try
            {
                string data = outputData.Data;
                // Null data marks the end of the stream.
                if (data == null)
                {
                    return;
                }

                output.AppendLine(data);
                // Every matching line is appended, so the mount output is expected to name one
                // Lens Desktop volume.
                if (isMountPoint && data.Contains(VOLS))
                {
                    Match match = Regex.Match(data, MountPointRegex);
                    if (match.Success)
                    {
                        result.Append(match.Groups[1].Value);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in this callback is recorded as error text instead of escaping the
                // event handler.
                errors.AppendLine(ex.Message);
            }
        };

        process.ErrorDataReceived += (sender, dataReceivedEventArgs) =>
        {
            errors.AppendLine(dataReceivedEventArgs.Data);
        };

        try
        {
            process.Start();

            if (!isVisual)
            {
                // Asynchronous reads can only begin after Start, and they must run before the wait
                // so a full pipe cannot stall the child.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                await process.WaitForExitAsync();
            }
            else
            {
                // Wait for the initial process to complete
                await process.WaitForExitAsync();

                // Polls every 3 seconds while any process named Installer exists, including one
                // this call did not open.
                while (staticProcess.GetMockableProcessesByName("Installer").Length > 0)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Awaiting user installer process to close...");
                    }

                    try
                    {
                        await Task.Delay(3000, gracefulShutdownToken);
                    }
                    catch (TaskCanceledException)
                    {
                        // ignore task cancellation here, wait for installer process to exit first
                    }
                }
            }

            return new()
            {
                exitCode = process.ExitCode,
                stdOutput = output.ToString(),
                stdError = errors.ToString(),
                result = result.ToString()
            };
        }
        finally
        {
            // Close runs on every path, releasing the process even when Start or a wait throws.
            process.Close();
        }
    }
}
