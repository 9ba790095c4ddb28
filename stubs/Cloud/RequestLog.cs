// Stand-in for the cloud's GraphQL endpoint: the log of what the service asked for (README).
namespace Cloud;

/// <summary>One POST /graphql request: its root field names (comma-separated), variables as JSON text, Authorization header and query text.</summary>
public record CloudRequest(string Fields, string Variables, string? Authorization, string Query = "");

/// <summary>Every POST /graphql request the server got, in order, and every archive and picture download.</summary>
public class RequestLog
{
    private readonly List<CloudRequest> requests = [];
    private readonly List<string> downloads = [];

    /// <summary>A snapshot of the requests so far.</summary>
    public IReadOnlyList<CloudRequest> Requests
    {
        get
        {
            lock (requests)
            {
                return requests.ToArray();
            }
        }
    }

    /// <summary>A snapshot of the archives served so far, as "productId/version/file", and of the pictures asked for, as "images/file".</summary>
    public IReadOnlyList<string> Downloads
    {
        get
        {
            lock (downloads)
            {
                return downloads.ToArray();
            }
        }
    }

    public void Add(CloudRequest request)
    {
        lock (requests)
        {
            requests.Add(request);
        }
    }

    public void AddDownload(string file)
    {
        lock (downloads)
        {
            downloads.Add(file);
        }
    }
}
