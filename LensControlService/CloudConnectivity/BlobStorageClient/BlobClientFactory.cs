using Azure.Storage.Blobs;

namespace LensControlService.CloudConnectivity.BlobStorageClient;

/// <summary>
/// Makes Azure.Storage.Blobs clients for SAS URIs.
/// </summary>
public class BlobClientFactory : IBlobClientFactory
{
    /// <inheritdoc/>
    public BlobClient CreateBlobClient(Uri blobUri) => new(blobUri);
}
