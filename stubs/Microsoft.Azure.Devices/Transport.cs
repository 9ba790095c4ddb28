// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: the file upload requests and answers.
namespace Microsoft.Azure.Devices.Client.Transport;

public class FileUploadSasUriRequest
{
    public string BlobName { get; set; } = string.Empty;
}

/// <summary>The hub's answer to a file upload request: where to put the blob, with its SAS.</summary>
public class FileUploadSasUriResponse
{
    public string CorrelationId { get; set; } = string.Empty;

    /// <summary>Host (and port) of the storage account, possibly with a path, e.g. <c>127.0.0.1:5180/lensblob</c>.</summary>
    public string HostName { get; set; } = string.Empty;

    public string ContainerName { get; set; } = string.Empty;

    public string BlobName { get; set; } = string.Empty;

    /// <summary>The SAS query, starting with <c>?</c>.</summary>
    public string SasToken { get; set; } = string.Empty;

    /// <summary>
    /// <c>{scheme}://{HostName}/{ContainerName}/{BlobName}{SasToken}</c>, with http for a loopback host
    /// and https otherwise; each segment of the blob name is escaped.
    /// </summary>
    public Uri GetBlobUri()
    {
        string blob = string.Join('/', BlobName.Split('/').Select(Uri.EscapeDataString));
        string query = SasToken.Length == 0 || SasToken.StartsWith('?') ? SasToken : "?" + SasToken;
        return new Uri($"{Endpoints.BaseUrl(HostName)}/{ContainerName}/{blob}{query}");
    }
}

public class FileUploadCompletionNotification
{
    public string CorrelationId { get; set; } = string.Empty;

    public bool IsSuccess { get; set; }

    public int StatusCode { get; set; }

    public string? StatusDescription { get; set; }
}
