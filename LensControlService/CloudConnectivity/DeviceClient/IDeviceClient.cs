using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.DeviceClient;

/// <summary>
/// The IoT hub connection that LensDeviceClient talks through, so tests can stand in for the hub.
/// </summary>
public interface IDeviceClient : IAsyncDisposable
{
    /// <summary>
    /// Merges the given properties into the device twin's reported properties.
    /// </summary>
    Task UpdateDeviceTwinReportedPropertiesAsync(TwinCollection reportedProperties);

    /// <summary>
    /// Sends a device-to-cloud message.
    /// </summary>
    Task SendEventAsync(Message message, CancellationToken cancellationToken);

    /// <summary>
    /// Waits for the next cloud-to-device message; null when none arrived in the hub's wait time.
    /// </summary>
    Task<Message?> ReceiveCloudToDeviceMessageAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Removes a received cloud-to-device message from the hub's queue.
    /// </summary>
    Task CompleteAsync(Message message, CancellationToken cancellationToken);

    /// <summary>
    /// Asks the hub where to upload a blob, with a SAS for it and a correlation id.
    /// </summary>
    Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Tells the hub how the upload of a correlation id ended.
    /// </summary>
    Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the handler that hears the connection's status changes.
    /// </summary>
    void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler);
}
