using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.DeviceClient;

/// <summary>
/// IDeviceClient over the IoT device SDK's DeviceClient, connected to the assigned hub.
/// </summary>
public class AzureDeviceClient : IDeviceClient
{
    private readonly Microsoft.Azure.Devices.Client.DeviceClient deviceClient;

    /// <summary>
    /// Creates the SDK client for a hub.
    /// </summary>
    /// <param name="assignedHub">Host name of the hub that provisioning assigned</param>
    /// <param name="authenticationMethod">The device's credentials for that hub</param>
    public AzureDeviceClient(string assignedHub, IAuthenticationMethod authenticationMethod)
    {
        deviceClient = Microsoft.Azure.Devices.Client.DeviceClient.Create(assignedHub, authenticationMethod);
    }

    /// <inheritdoc/>
    public Task UpdateDeviceTwinReportedPropertiesAsync(TwinCollection reportedProperties)
        => deviceClient.UpdateReportedPropertiesAsync(reportedProperties);

    /// <inheritdoc/>
    public Task SendEventAsync(Message message, CancellationToken cancellationToken)
        => deviceClient.SendEventAsync(message, cancellationToken);

    /// <inheritdoc/>
    public Task<Message?> ReceiveCloudToDeviceMessageAsync(CancellationToken cancellationToken)
        => deviceClient.ReceiveAsync(cancellationToken);

    /// <inheritdoc/>
    public Task CompleteAsync(Message message, CancellationToken cancellationToken)
        => deviceClient.CompleteAsync(message, cancellationToken);

    /// <inheritdoc/>
    public Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken)
        => deviceClient.GetFileUploadSasUriAsync(request, cancellationToken);

    /// <inheritdoc/>
    public Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken)
        => deviceClient.CompleteFileUploadAsync(notification, cancellationToken);

    /// <inheritdoc/>
    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler)
        => deviceClient.SetConnectionStatusChangesHandler(handler);

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => deviceClient.DisposeAsync();
}
