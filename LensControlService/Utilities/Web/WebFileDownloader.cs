namespace LensControlService.Utilities.Web;

/// <summary>
/// Fetches a file into a folder under the name the url ends with. The events fire before
/// DownloadAsync returns; on failure Failed is raised and the error is thrown, on cancellation
/// Canceled.
/// </summary>
public interface IWebFileDownloader
{
    event Action<long> Started;
    event Action<long> ProgressChanged;
    event Action Canceled;
    event Action<string> Succeeded;
    event Action<string> Failed;

    Task DownloadAsync(string url, string directory, CancellationToken cancellationToken);
}

/// <summary>
/// Runs a download and raises the events around it.
/// </summary>
public abstract class FileDownloaderBase : IWebFileDownloader
{
    public event Action<long>? Started;
    public event Action<long>? ProgressChanged;
    public event Action? Canceled;
    public event Action<string>? Succeeded;
    public event Action<string>? Failed;

    public async Task DownloadAsync(string url, string directory, CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, Path.GetFileName(url));
        try
        {
            Directory.CreateDirectory(directory);
            await using (var target = File.Create(path))
            {
                var (source, length) = await OpenAsync(url, cancellationToken);
                await using (source)
                {
                    Started?.Invoke(length);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        received += read;
                        ProgressChanged?.Invoke(received);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            File.Delete(path);
            Canceled?.Invoke();
            throw;
        }
        catch (Exception exception)
        {
            File.Delete(path);
            Failed?.Invoke(exception.Message);
            throw;
        }

        Succeeded?.Invoke(path);
    }

    /// <summary>
    /// The file's content and its length in bytes.
    /// </summary>
    protected abstract Task<(Stream, long)> OpenAsync(string url, CancellationToken cancellationToken);
}

/// <summary>
/// Downloads over HTTP.
/// </summary>
public class WebFileDownloader : FileDownloaderBase
{
    private static readonly System.Net.Http.HttpClient Client = new();

    protected override async Task<(Stream, long)> OpenAsync(string url, CancellationToken cancellationToken)
    {
        var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadAsStreamAsync(cancellationToken), response.Content.Headers.ContentLength ?? -1);
    }
}

/// <summary>
/// Copies a file of the local product catalog, whose urls are paths.
/// </summary>
public class LocalProductCatalogFileDownloader : FileDownloaderBase
{
    protected override Task<(Stream, long)> OpenAsync(string url, CancellationToken cancellationToken)
    {
        var source = File.OpenRead(url);
        return Task.FromResult<(Stream, long)>((source, source.Length));
    }
}

/// <summary>
/// Makes a downloader for each download, of the kind the start registered.
/// </summary>
public interface IWebFileDownloaderFactory
{
    IWebFileDownloader Create();
}

public class WebFileDownloaderFactory(IServiceProvider serviceProvider) : IWebFileDownloaderFactory
{
    public IWebFileDownloader Create() => (IWebFileDownloader)serviceProvider.GetService(typeof(IWebFileDownloader))!;
}
