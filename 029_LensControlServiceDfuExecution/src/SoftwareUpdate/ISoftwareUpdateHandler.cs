namespace LensControlService.DfuExecution.SoftwareUpdate
{
    public interface ISoftwareUpdateHandler
    {
        /// <summary>
        /// The download timeout is given in minutes; the token requests a graceful shutdown.
        /// </summary>
        Task ExecuteSoftwareUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken);
    }
}
