using LensControlService.CloudConnectivity.DeviceClient;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.LensMessaging;

/// <summary>
/// The link to the cloud's message hub: messages both ways, the device twin and log uploads.
/// </summary>
public interface ILensDeviceClient
{
    void Initialize(IDeviceClient deviceClient);

    void Initialize(string assignedHub, IAuthenticationMethod authenticationMethod);

    /// <summary>
    /// Closes the hub link; the client must be initialized again before use.
    /// </summary>
    void Reset();

    Task UpdateDeviceTwinAsync(TwinCollection twinCollection);

    Task SendMessageAsync(object message, CancellationToken cancellationToken);

    Task<Message?> ReceiveMessageAsync(CancellationToken cancellationToken);

    Task CompleteAsync(Message message, CancellationToken cancellationToken);

    Task<UploadDiagnosticsData> UploadLogFilesToBlobStorage(Stream zippedLogs, string zipFileName, CancellationToken cancellation);

    void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler);
}
