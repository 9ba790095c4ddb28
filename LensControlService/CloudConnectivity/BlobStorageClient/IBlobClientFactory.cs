using Azure.Storage.Blobs;

namespace LensControlService.CloudConnectivity.BlobStorageClient;

/// <summary>
/// Makes blob clients for upload URIs, so tests can stand in for blob storage.
/// </summary>
public interface IBlobClientFactory
{
    /// <summary>
    /// A client for the blob that the URI names; a SAS in its query authorizes the requests.
    /// </summary>
    BlobClient CreateBlobClient(Uri blobUri);
}
