/*
 * Checks each installed component recorded in the system database against the newest stepped
 * firmware reported for it. When a newer version exists, the installer is downloaded into the DFU
 * program data folder, started with no window, and awaited until it exits. Components are handled
 * one after another, so a long install delays the checks after it. A failed download skips only
 * that component, while an exception from the version lookup ends the whole pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using static LensControlService.Utilities.VersionsHelper;
using LensControlService.Utilities;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution
{
    internal class SoftwareComponentUpdater : ISoftwareComponentUpdater
    {
        private readonly IFirmwareVersionGetter firmwareVersionGetter;
        private readonly ILogger<SoftwareComponentUpdater> logger;
        private readonly IWebFileDownloader webFileDownloader;
        private readonly IServiceProvider serviceProvider;
        private readonly ISystemDatabase systemDatabase;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Folder used both to look for installers already fetched and as the download target.
        /// </summary>
        private readonly string dfuProgramDataPath;


        public SoftwareComponentUpdater(
            ILoggerFactory loggerFactory,
            IOptions<ConstantsOptions> constantsOptions,
            IFirmwareVersionGetter firmwareVersionGetter,
            IWebFileDownloader webFileDownloader,
            IServiceProvider serviceProvider,
            ISystemDatabase systemDatabase,
            IFileSystem fileSystem)
        {
            logger = loggerFactory.CreateLogger<SoftwareComponentUpdater>();
            this.firmwareVersionGetter = firmwareVersionGetter;
            this.webFileDownloader = webFileDownloader;
            this.serviceProvider = serviceProvider;
            this.systemDatabase = systemDatabase;
            this.fileSystem = fileSystem;
            dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath!;
        }

        public async Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Checking if there is software component to be updated");
            }

            // Maps each component key, which is passed as the lens product id in the lookup, to
            // its installed version string.
            Dictionary<string, string?> installedComponentMapAndVersion = systemDatabase.GetInstalledCalveBex();

            foreach (KeyValuePair<string, string?> installedComponent in installedComponentMapAndVersion)
            {
                if (string.IsNullOrEmpty(installedComponent.Value))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Installed component " + installedComponent.Key + " has no version");
                    }

                    continue;
                }

                SteppedFirmwareInfo latestFirmwareInfo = await firmwareVersionGetter
                    .TryGetNewerSteppedFirmwareVersion(installedComponent.Key, installedComponent.Value);
                // A non-negative Compare of installed against returned version means nothing to
                // do; only a lower installed version leads to a download.
                if (Compare(installedComponent.Value, latestFirmwareInfo.Version) >= 0)
                {
                    if (logger.IsEnabled(LogLevel.Trace))
                    {
                        logger.LogTrace("No need to update: " + installedComponent.Key);
                    }

                    continue;
                }

                string filePath = await DownloadUpdateAsync(latestFirmwareInfo.Url!, cancellationToken);
                // An empty or null result means the download failed and was logged, so no
                // installer is started for this component.
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Starting process to update: " + installedComponent.Key);
                    }

                    // The same fixed argument string is passed to every installer.
                    await StartUpdateProcessAsync(filePath, @"/s /v""/qn""");
                }
            }
        }

        /// <summary>
        /// The local file name is the last segment of the URL: a URL ending in /Setup.exe maps to
        /// dfuProgramDataPath\Setup.exe. An existing file at that path is returned without
        /// downloading again.
        /// </summary>
        private async Task<string> DownloadUpdateAsync(string url, CancellationToken cancellationToken)
        {
            string fileName = Path.GetFileName(url);
            string path = Path.Combine(dfuProgramDataPath, fileName);
            if (fileSystem.FileExists(path))
            {
                return path;
            }

            try
            {
                await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);
            }
            catch (Exception exc)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to download firmware file: {exc}");
                }
                // Returns null despite the non-nullable return type; the caller's IsNullOrEmpty
                // check treats it as failure.
                return null!;
            }
            return path;

        }

        /// <summary>
        /// Resolves an IProcess from the service provider, starts the file directly without the
        /// shell and with output and error redirected, then awaits its exit before closing, so
        /// installs in one pass never overlap.
        /// </summary>
        private async Task StartUpdateProcessAsync(string path, string arguments)
        {
            IProcess process = serviceProvider.GetRequiredService<IProcess>();
            process.StartInfo.FileName = path;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // Runs in the installer's own folder, which is dfuProgramDataPath for files returned
            // by DownloadUpdateAsync.
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
            process.EnableRaisingEvents = true;
            process.Start();
            await process.WaitForExitAsync();
            process.Close();
        }
    }
}
