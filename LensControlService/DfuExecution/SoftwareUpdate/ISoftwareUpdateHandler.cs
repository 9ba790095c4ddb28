namespace LensControlService.DfuExecution.SoftwareUpdate
{
    public interface ISoftwareUpdateHandler
    {
        /// <summary>
        /// The download timeout is given in minutes; the token requests a graceful shutdown. The
        /// result tells whether the update was installed.
        /// </summary>
        Task<bool> ExecuteSoftwareUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken);
    }
}
