/*
 * Builds timestamped paths for device log archives, waits for a log file to appear on disk, and
 * uploads it to blob storage through the device client. GetDeviceLogPath creates the per-device
 * folder under the configured logs root and returns the full archive path. A caller can poll that
 * path with WaitForFileCreationAsync and then pass it to UploadDeviceLogs.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.LensMessaging.DeviceLoggingHelper;

internal class DeviceLoggingHelper : IDeviceLoggingHelper
{
    private readonly ILogger<DeviceLoggingHelper> logger;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IFileSystem fileSystem;
    private readonly string devicesDataLogsPath;

    public DeviceLoggingHelper(ILogger<DeviceLoggingHelper> logger,
                               IOptions<ConstantsOptions> constantsOptions,
                               ILensDeviceClient lensDeviceClient,
                               IFileSystem fileSystem)
    {
        this.logger = logger;
        this.lensDeviceClient = lensDeviceClient;
        this.fileSystem = fileSystem;
        devicesDataLogsPath = constantsOptions.Value.DevicesDataLogsPath;
    }

    /// <summary>
    /// The timestamp has one-second resolution. For example, 14:05:09 UTC ends the name with
    /// "-140509-deviceLogs.gz", so two calls for the same device within one second return the same
    /// path.
    /// </summary>
    public string GetDeviceLogPath(string deviceId)
    {
        // Everything related to the folder structure is to meet the RTF format "{deviceId}-{date}-{time}-deviceLogs.gz"
        var fileName = $"{deviceId}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-deviceLogs.gz";
        var deviceFolderName = fileSystem.Combine(devicesDataLogsPath, deviceId);

        // Directory errors are only logged, so a path is returned even when its folder could not
        // be created.
        CreateDirectoryForDownloadLogs(deviceFolderName);

        return fileSystem.Combine(deviceFolderName, fileName);
    }

    /// <summary>
    /// Checking for the directory first means an existing folder is left alone. Any exception here
    /// is logged and not rethrown.
    /// </summary>
    private void CreateDirectoryForDownloadLogs(string path)
    {
        try
        {
            if (!fileSystem.DirectoryExists(path))
            {
                fileSystem.CreateDirectory(path);
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"Error setting up device log directory and/or log files. {e}");
            }
        }
    }

    /// <summary>
    /// Checks for the file every 500 ms for up to 30 seconds and returns false on timeout.
    /// Cancellation seen at the loop check returns false, while cancellation during Task.Delay
    /// throws TaskCanceledException instead.
    /// </summary>
    public async Task<bool> WaitForFileCreationAsync(string filePath, CancellationToken cancellation)
    {
        const int timeoutSec = 30;

        if (timeoutSec > 30) // this should never happen since timeoutSec is const, but just in case we heavily rely on this function
            throw new ArgumentException("timeout must have a smaller value");

        var endTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(timeoutSec));
        while (DateTime.UtcNow < endTime && !cancellation.IsCancellationRequested)
        {
            if (fileSystem.FileExists(filePath))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("File found at {@filePath}", filePath);
                }
                return true;
            }

            await Task.Delay(500, cancellation).ConfigureAwait(false);
        }
        return false;
    }

    public async Task<UploadDiagnosticsData> UploadDeviceLogs(string path, string fileName, string deviceId, CancellationToken cancellation)
    {
        UploadDiagnosticsData uploadDiagnosticsDataResponse = new UploadDiagnosticsData();
        // This check sits outside the try, so a missing file throws FileNotFoundException without
        // also being logged by the catch below.
        if (!fileSystem.FileExists(path))
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("file {@path} doesn't exist, canceling file upload.", path);
            }

            throw new FileNotFoundException("Device logs file doesn't exist, upload not possible.", path);
        }

        try
        {
            cancellation.ThrowIfCancellationRequested();

            using Stream zipFileStream = fileSystem.OpenRead(path);
            // The whole file is copied into memory before uploading. Position is reset to 0 so the
            // upload reads from the start instead of from the end of the copy.
            using var zipMemoryStream = new MemoryStream();
            zipFileStream.CopyTo(zipMemoryStream);
            zipMemoryStream.Position = 0;

            // The blob name is the upper-cased device id joined to fileName. For example, "abc"
            // and "x.gz" give "ABC" plus the separator plus "x.gz".
            uploadDiagnosticsDataResponse = await lensDeviceClient.UploadLogFilesToBlobStorage(zipMemoryStream, fileSystem.Combine(deviceId.ToUpper(), fileName), cancellation)
                                                                  .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exception, "Error uploading device logs for {deviceId}", deviceId);
            }

            // Rethrowing keeps the original stack. Callers therefore get either the upload result
            // or the exception, never the empty default object.
            throw;
        }
        return uploadDiagnosticsDataResponse;
    }
}
