/*
 * Puts HTTP sending behind an interface so callers can replace it.
 */
namespace LensControlService.Utilities.Wrappers;

public interface IHttpClient
{
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
}

/// <summary>
/// Sends HTTP requests through one shared client.
/// </summary>
public class HttpClient : IHttpClient
{
    /// <summary>
    /// Each instance creates one client and reuses it for every request it sends.
    /// </summary>
    private readonly System.Net.Http.HttpClient client = new();

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => client.SendAsync(request, cancellationToken);
}
