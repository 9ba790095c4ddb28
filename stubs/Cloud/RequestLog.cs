// Stand-in for the cloud's GraphQL endpoint: the log of what the service asked for (README).
namespace Cloud;

/// <summary>One POST /graphql request: its root field names (comma-separated), variables as JSON text and Authorization header.</summary>
public record CloudRequest(string Fields, string Variables, string? Authorization);

/// <summary>Every POST /graphql request the server got, in order.</summary>
public class RequestLog
{
    private readonly List<CloudRequest> requests = [];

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

    public void Add(CloudRequest request)
    {
        lock (requests)
        {
            requests.Add(request);
        }
    }
}
