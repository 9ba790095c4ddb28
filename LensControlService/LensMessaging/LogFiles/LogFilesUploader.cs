/*
 * Uploads log files to blob storage through ILensDeviceClient and returns the client's result. A
 * client's archive is expected in a folder made by CreateTemporaryLogDirectory. That whole folder
 * is deleted after the upload, even when opening the file or uploading it fails. Room logs are
 * compressed afresh on each call and named by the UTC time.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging.LogFiles;

/// <summary>
/// Uploads the room's newest logs, or the log archive a client left, to the cloud's storage.
/// </summary>
internal class LogFilesUploader : ILogFilesUploader
{
    private readonly ILogger<LogFilesUploader> logger;
    private readonly ILogFileCompressor logFileCompressor;
    private readonly ILensDeviceClient lensDeviceClient;

    public LogFilesUploader(ILogger<LogFilesUploader> logger, ILogFileCompressor logFileCompressor, ILensDeviceClient lensDeviceClient)
    {
        this.logger = logger;
        this.logFileCompressor = logFileCompressor;
        this.lensDeviceClient = lensDeviceClient;
    }

    public async Task<UploadDiagnosticsData> UploadClientLogsAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // The stream is disposed when the try block ends, before the finally runs, so the file
            // is closed before its folder is deleted.
            await using var logs = File.OpenRead(path);
            return await lensDeviceClient.UploadLogFilesToBlobStorage(logs, Path.GetFileName(path), cancellationToken);
        }
        finally
        {
            // The client's files sit in a folder made for this upload only.
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }

    public async Task<UploadDiagnosticsData> UploadRoomLogsAsync(CancellationToken cancellationToken)
    {
        using var logs = logFileCompressor.CompressLatestLogFiles();
        // Second-resolution UTC stamp: 14:03:04 UTC gives a name ending in 140304.zip, and two
        // uploads within one second get the same name.
        string fileName = $"RoomLogs_{DateTime.UtcNow:yyyyMMddHHmmss}.zip";
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Uploading room logs as {FileName}", fileName);
        }

        return await lensDeviceClient.UploadLogFilesToBlobStorage(logs, fileName, cancellationToken);
    }

    /// <summary>
    /// Each call creates a new folder under LensClientLogs in the temp path, named by a fresh GUID,
    /// and returns its full path.
    /// </summary>
    public string CreateTemporaryLogDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LensClientLogs", Guid.NewGuid().ToString())).FullName;
}
