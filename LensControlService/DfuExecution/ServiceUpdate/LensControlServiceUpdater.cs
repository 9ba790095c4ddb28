using LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using LensControlService.Utilities.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.ServiceUpdate;

/// <summary>
/// Provides functionality to update the LensControlService.
/// </summary>
public class LensControlServiceUpdater : ILensControlServiceUpdater
{
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ILogger<LensControlServiceUpdater> logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IServiceProvider serviceProvider;
    private readonly IFileSystem fileSystem;
    private readonly IOptions<ServiceAutomaticUpdateOptions> updateSettings;
    private readonly ILensControlServiceVersion version;
    private readonly string dfuProgramDataPath;
    private readonly string lensControlServicePid;

    /// <summary>
    /// Initializes a new instance of the <see cref="LensControlServiceUpdater"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="constantsOptions">The constants options.</param>
    /// <param name="updateSettings">The automatic update settings.</param>
    /// <param name="firmwareVersionGetter">The firmware version getter.</param>
    /// <param name="webFileDownloader">The web file downloader.</param>
    /// <param name="fileSystem">The file system.</param>
    /// <param name="serviceProvider">The service provider.</param>
    /// <param name="version">The Lens Control Service version.</param>
    /// <param name="clientContextProvider">The client context provider.</param>
    public LensControlServiceUpdater(ILogger<LensControlServiceUpdater> logger, IOptions<ConstantsOptions> constantsOptions, IOptions<ServiceAutomaticUpdateOptions> updateSettings, IFirmwareVersionGetter firmwareVersionGetter, IWebFileDownloader webFileDownloader, IFileSystem fileSystem, IServiceProvider serviceProvider, ILensControlServiceVersion version, IClientContextProvider clientContextProvider)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.webFileDownloader = webFileDownloader;
        this.fileSystem = fileSystem;
        this.serviceProvider = serviceProvider;
        this.updateSettings = updateSettings;
        this.version = version;
        this.dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        this.lensControlServicePid = clientContextProvider.Pid;
    }

    /// <summary>
    /// Handles the process of updating the LensControlService.
    /// </summary>
    /// <param name="cancellationToken">Token for cancellation.</param>
    /// <returns>True if the update was successful, otherwise false.</returns>
    public async Task<bool> TryUpdateServiceAsync(CancellationToken cancellationToken)
    {
        // When automatic update is disabled, no version lookup or download happens, and the method
        // returns false just as it does when the service is already up to date.
        if (!updateSettings.Value.EnableAutomaticUpdate)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Service automatic update is disabled.");
            }

            return false;
        }

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Checking if there is a newer service version to be updated to.");
        }

        // The lookup uses the client Pid, which is read once in the constructor, and the version
        // that is currently running.
        SteppedFirmwareInfo serviceVersionInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(lensControlServicePid, version.Version);
        // A result of zero or more means the running version is equal to or newer than the offered
        // one. For example, running 2.4.0 against an offered 2.4.0 skips the update.
        if (VersionsHelper.Compare(version.Version, serviceVersionInfo.Version) >= 0)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Service is up to date.");
            }

            return false;
        }

        var MsiFilePath = await DownloadInstallerAsync(serviceVersionInfo.Url, cancellationToken);

        // An empty path means the download failed, and that ends the update attempt with false.
        if (string.IsNullOrEmpty(MsiFilePath))
            return false;

        return StartUpdate(MsiFilePath);
    }

    /// <summary>
    /// Launches the MSI installer to update the service.
    /// </summary>
    /// <param name="filePath">The path to the MSI update file.</param>
    /// <returns>True if the installer was successfully launched.</returns>
    private bool StartUpdate(string filePath)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Starting service update.");
        }

        IProcess process = serviceProvider.GetRequiredService<IProcess>();
        const string argumentList = "-ArgumentList '/qn /passive /norestart'";
        process.StartInfo.FileName = "powershell.exe";
        // Doubling single quotes keeps the path intact inside PowerShell's single-quoted literal,
        // e.g. C:\Data\Lens's.msi becomes 'C:\Data\Lens''s.msi'. The -Wait flag holds only the
        // PowerShell process, and this method does not wait for it.
        process.StartInfo.Arguments = $"-Command \"Start-Process '{filePath.Replace("'", "''")}' {argumentList} -Wait\"";
        // Redirecting output requires UseShellExecute to be false, which is set on the next line.
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        // True means PowerShell was started, not that the installer ran or succeeded.
        return process.Start();
    }

    /// <summary>
    /// Downloads the update file from the specified URL into the DFU program data folder.
    /// </summary>
    /// <param name="url">The URL of the file to download.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    /// <returns>The local path of the downloaded file, or null if the download failed.</returns>
    private async Task<string> DownloadInstallerAsync(string url, CancellationToken cancellationToken)
    {
        // The local name is the last URL segment, so a URL ending in /Setup.msi yields
        // DfuProgramDataPath\Setup.msi. The downloader is expected to save under that same name.
        var msiFileName = Path.GetFileName(url);

        var msiFilePath = Path.Combine(dfuProgramDataPath, msiFileName);

        try
        {
            // Every exception, including cancellation through the token, is caught below and
            // turned into null instead of propagating.
            await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"Failed to download firmware file: {ex}");
            }

            return null;
        }

        return msiFilePath;
    }
}
