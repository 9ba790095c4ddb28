/*
 * Builds an in-memory zip of recent log files: the newest .log file from each of three configured
 * directories, followed by the two newest from the service log directory, with "newest" judged by
 * last write time. Empty files are skipped. Each other file is copied into a temporary subfolder
 * of the service log directory, and the archive entry is made from that copy. The copy is then
 * deleted, and the subfolder too if it is left empty. The stream comes back rewound, and the
 * caller owns it.
 */
using Destructurama.Attributed;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Compression;

namespace LensControlService.LensMessaging.LogFileCompressor
{
    public interface ILogFileCompressor
    {
        /// <summary>
        /// Returns a readable zip stream positioned at its first byte.
        /// </summary>
        MemoryStream CompressLatestLogFiles();
    }

    internal class LogFileCompressor : LogFiles.ILogFileCompressor
    {
        private readonly ILogger<LogFileCompressor> logger;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Only the single newest .log file from each of these is collected, and directories that
        /// do not exist are skipped.
        /// </summary>
        private readonly IEnumerable<string> logDirectories;
        /// <summary>
        /// Supplies the two newest .log files and also serves as the parent folder for the per-file
        /// temporary copies.
        /// </summary>
        private readonly string serviceLogDirectory;

        public LogFileCompressor(
            ILogger<LogFileCompressor> logger,
            IOptions<ConstantsOptions> constantsOptions,
            IFileSystem fileSystem)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            logDirectories = new List<string>
            {
                constantsOptions.Value.ClockworkLogsProgramDataPath,
                constantsOptions.Value.OobeClientLogsPath,
                constantsOptions.Value.ValnenexLensRoomLogsProgramDataPath
            };
            serviceLogDirectory = constantsOptions.Value.ServiceLogsProgramDataPath;
        }

        public MemoryStream CompressLatestLogFiles()
        {
            // This stream is not disposed here, so ownership passes to the caller.
            var compressedFileStream = new MemoryStream();
            var logFilePaths = GetAllLogFiles(logDirectories, serviceLogDirectory);
            // leaveOpen is true so that disposing the archive, which finishes writing the zip,
            // leaves the memory stream usable.
            using (var zip = new ZipArchive(compressedFileStream, ZipArchiveMode.Create, true))
            {
                foreach (var sourceFilePath in logFilePaths)
                {
                    if (!fileSystem.IsFileEmpty(sourceFilePath))
                    {
                        // Entries keep only the file name and drop the source directory.
                        var entryName = Path.GetFileName(sourceFilePath);
                        AddFileToZip(zip, sourceFilePath, entryName, serviceLogDirectory);
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug($"Empty log file found for {sourceFilePath}, skipped.");
                        }
                    }
                }
            }

            // Without rewinding, a reader would start at the end of the written data and get
            // nothing.
            compressedFileStream.Position = 0;
            return compressedFileStream;
        }

        private IEnumerable<string> GetAllLogFiles(
            IEnumerable<string> logDirectories,
            string serviceLogDirectory)
        {
            List<string> logFiles = [];
            logFiles.AddRange(GetOtherLogFiles(logDirectories));
            // Files from the other directories come first in configuration order, then the service
            // logs.
            logFiles.AddRange(GetServiceRunLogFiles(serviceLogDirectory));
            return logFiles;
        }

        private void AddFileToZip(
            ZipArchive zip,
            string sourceFilePath,
            string entryName,
            string servicelogDirectory)
        {
            // The folder name is the first five characters of a new GUID, such as "3f2a9", so each
            // file gets its own folder.
            var tempDirectory = Path.Combine(servicelogDirectory, Guid.NewGuid().ToString().Substring(0, 5));
            CreateSecureDirectory(tempDirectory);

            var tempFileName = Path.GetRandomFileName();
            var tempFilePath = Path.Combine(tempDirectory, tempFileName);

            try
            {
                // Only IOException is caught: the file is left out of the archive and the loop
                // moves on to the next one.
                fileSystem.CopyFile(sourceFilePath, tempFilePath, overwrite: true);
                zip.CreateEntryFromFile(tempFilePath, entryName);
            }
            catch (IOException ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Error while copying file: {ex.Message}");
                }
            }
            finally
            {
                // This cleanup runs whether or not the copy and zip succeeded.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                // The folder is removed only when nothing else is inside it.
                if (Directory.Exists(tempDirectory) && !Directory.EnumerateFileSystemEntries(tempDirectory).Any())
                {
                    Directory.Delete(tempDirectory);
                }
            }
        }

        private static void CreateSecureDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private IEnumerable<string> GetOtherLogFiles(
            IEnumerable<string> directories)
        {
            List<string> logFiles = [];
            foreach (var directory in directories)
            {
                if (fileSystem.DirectoryExists(directory))
                {
                    // OrderByDescending is stable, so files with equal write times keep the order
                    // GetFiles returned them in.
                    var filteredAndSorted = fileSystem.GetFiles(directory, "*.log")
                        .Select(path => new FileInfo(path))
                        .OrderByDescending(file => file.LastWriteTime);

                    // Get the most recent file based on last write time
                    var latestFile = filteredAndSorted.FirstOrDefault();
                    // The result is null when the directory holds no .log files.
                    if (latestFile != null)
                    {
                        logFiles.Add(latestFile.FullName);
                    }
                }
            }
            return logFiles;
        }

        private IEnumerable<string> GetServiceRunLogFiles(string directory)
        {
            // Take(2) gives at most two paths, fewer if fewer exist, and the query runs lazily
            // when AddRange enumerates it.
            return fileSystem.GetFiles(directory, "*.log")
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(file => file.LastWriteTime)
                    .Take(2)
                    .Select(f => f.FullName);
        }
    }
}
