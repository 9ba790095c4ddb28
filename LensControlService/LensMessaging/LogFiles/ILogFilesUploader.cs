/*
 * Two contracts: one compresses the latest log files into an in-memory stream, and the other
 * uploads client or room logs and creates a temporary log directory.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.LogFiles
{
    public interface ILogFileCompressor
    {
        MemoryStream CompressLatestLogFiles();
    }

    public interface ILogFilesUploader
    {
        Task<UploadDiagnosticsData> UploadClientLogsAsync(string path, CancellationToken cancellationToken);
        Task<UploadDiagnosticsData> UploadRoomLogsAsync(CancellationToken cancellationToken);
        string CreateTemporaryLogDirectory();
    }
}
