/*
 * Contract for building per-device log archive paths, waiting for a log file to appear, and
 * uploading it to get the upload result.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.DeviceLoggingHelper;

public interface IDeviceLoggingHelper
{
    Task<bool> WaitForFileCreationAsync(string filePath, CancellationToken cancellation);
    string GetDeviceLogPath(string deviceId);

    Task<UploadDiagnosticsData> UploadDeviceLogs(string path, string fileName, string deviceId, CancellationToken cancellation);
}
