/*
 * Holds the retry count and the retry delay, in minutes, for image downloads.
 */
namespace LensControlService.Utilities.ConfigurationOptions
{
    public class ImageDownloaderOptions
    {
        public int MaxRetryDownloadImageCount { get; set; }
        public double RetryDownloadImageDelayInMinutes { get; set; }
    }
}
