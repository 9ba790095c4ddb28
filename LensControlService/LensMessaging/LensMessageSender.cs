/*
 * Producers call the Send methods. Each one wraps its payload with a type name, an optional frame
 * id and status code, the current UTC time and the client's proxy agent, then writes the message
 * to an unbounded channel without blocking. Start launches a background loop that peeks at the
 * head of the queue, sends it through ILensDeviceClient, hands it to the telemetry forwarder and
 * only then removes it. Stop cancels that loop and leaves unsent messages for the next Start,
 * while ClearMessages discards them. The unregister request and the device twin update skip the
 * queue and are awaited by the caller.
 */
using System.Threading.Channels;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.LensMessaging.TelemetryForwarder;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Queues the messages for the cloud and sends them in order while started; each message also
/// goes to the telemetry forwarder. A message that can't be sent is reported and dropped.
/// </summary>
public class LensMessageSender : IDisposable
{
    private readonly ILogger<LensMessageSender> logger;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IClientContextProvider clientContextProvider;
    private readonly ITelemetryForwarder telemetryForwarder;
    /// <summary>
    /// Unbounded and never completed in this class, so messages pile up without limit while stopped
    /// or offline, and writes don't block.
    /// </summary>
    private readonly Channel<OutgoingLensMessage> queue = Channel.CreateUnbounded<OutgoingLensMessage>();
    /// <summary>
    /// Non-null only between Start and Stop, and owns the token that ends the current loop.
    /// </summary>
    private CancellationTokenSource? sending;

    public event SendingMessageFailedHandler? SendingMessageFailed;

    /// <summary>
    /// Raised when the hub no longer accepts this device's credentials.
    /// </summary>
    public event Action? ReRegisterNeeded;

    public LensMessageSender(ILogger<LensMessageSender> logger, ILensDeviceClient lensDeviceClient,
        IClientContextProvider clientContextProvider, ITelemetryForwarder telemetryForwarder)
    {
        this.logger = logger;
        this.lensDeviceClient = lensDeviceClient;
        this.clientContextProvider = clientContextProvider;
        this.telemetryForwarder = telemetryForwarder;
    }

    public void Start(CancellationToken cancellationToken)
    {
        // Cancels any earlier loop first, so repeated Starts don't leave several loops reading the
        // same queue.
        Stop();
        // Linked, so either Stop or cancellation of the caller's token ends the loop.
        sending = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = sending.Token;
        // Not awaited; the loop ends through the OperationCanceledException catch, and failed
        // sends are handled per message inside it.
        _ = Task.Run(() => SendQueuedMessagesAsync(token), token);
    }

    public void Stop()
    {
        sending?.Cancel();
        sending?.Dispose();
        sending = null;
    }

    /// <summary>
    /// Discards every queued message without stopping the loop, which then waits for new ones.
    /// </summary>
    public void ClearMessages()
    {
        while (queue.Reader.TryRead(out _))
        {
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    public async Task UpdateDeviceTwinAsync(TwinCollection twinCollection) =>
        await lensDeviceClient.UpdateDeviceTwinAsync(twinCollection);

    /// <summary>
    /// Sent at once with a fresh frame id instead of being queued, so it goes out even while the
    /// loop is stopped, and its exceptions reach the caller.
    /// </summary>
    public async Task SendUnregisterDeviceRequestAsync(string deviceId, CancellationToken cancellationToken) =>
        await lensDeviceClient.SendMessageAsync(Message("unregister-device", new { deviceId }, Guid.NewGuid().ToString()), cancellationToken);

    /// <summary>
    /// INIT gets a fresh frame id; most other messages carry none unless the call supplies one.
    /// </summary>
    public void SendInitMessage(InitData initData) => Enqueue(Message("INIT", initData, Guid.NewGuid().ToString()));

    public void SendPrimaryDeviceInfoMessage(PrimaryDeviceInfoData data) => Enqueue(Message("DeviceInfo.primaryDeviceInfo", data));

    public void SendNetworkInfoMessage(NetworkInfoData data) => Enqueue(Message("DeviceInfo.networkInfo", data));

    public void SendDeviceInfoStateMessage(DeviceInfoStateData data) => Enqueue(Message("DeviceInfo.deviceInfoState", data));

    public void SendDeviceInfoUpdateMessage(DeviceInfoUpdateData data) => Enqueue(Message("DeviceInfo.deviceInfoUpdate", data));

    public void SendDeviceCallConnectionUpdateMessage(DeviceCallConnectionUpdateData data) => Enqueue(Message("DeviceInfo.callConnectionUpdate", data));

    public void SendDfuStatusUpdateMessage(DfuStatusUpdateMessage data) => Enqueue(Message("DeviceInfo.dfuStatusUpdate", data));

    public void SendZooEntityUpdateMessage(DeviceZooEntityUpdateData data) => Enqueue(Message("DeviceInfo.zooEntityUpdate", data));

    public void SendFaceTrackingInfoMessage(DeviceFaceTrackingUpdated data) => Enqueue(Message("DeviceInfo.faceTrackingInfo", data));

    public void SendSpeedTestInfo(SpeedTestPayload payload) => Enqueue(Message("DeviceInfo.speedTest", payload));

    public void SendCallConnectionMessage(CallConnectionProcessed data) => Enqueue(Message("Call.callConnection", data));

    public void SendCallCdrInfoMessage(CallCdrInfoProcessed data) => Enqueue(Message("Call.callCdrInfo", data));

    public void SendAcousticIncidentBatchMessage(AcousticIncidentEventBatch batch) => Enqueue(Message("Call.acousticIncident", batch));

    public void SendConversationAnalyticsBatchMessage(ConversationAnalyticsEventBatch batch) => Enqueue(Message("Call.conversationAnalytics", batch));

    public void SendLinkQualityBatchMessage(LinkQualityEventBatch batch) => Enqueue(Message("Call.linkQuality", batch));

    public void SendTwaBatchMessage(TwaEventBatch batch) => Enqueue(Message("Call.twa", batch));

    public void SendPushDevicePolicyCapabilitiesRequest(Guid frameId, string deviceId, string lensProductId) =>
        Enqueue(Message("push-device-policy-capabilities", new { deviceId, lensProductId }, frameId.ToString()));

    /// <summary>
    /// Despite the Async suffix, these only queue the reply under the request's frame id.
    /// </summary>
    public void SendRebootResponseAsync(RebootResponsePayload payload, string frameId) => Enqueue(Message("DO_REBOOT", payload, frameId));

    public void SendResetResponseAsync(ResetResponsePayload payload, string frameId) => Enqueue(Message("DO_RESET", payload, frameId));

    /// <summary>
    /// data.StatusCode becomes the message's status code, so the cloud sees the upload's outcome on
    /// the message itself.
    /// </summary>
    public void SendUploadArchiveMessage(UploadDiagnosticsData data, string frameId) => Enqueue(Message("UPLOAD_DIAGNOSTICS", data, frameId, data.StatusCode));

    public void SendUploadArchiveResponse(UploadFileData data, string frameId) => Enqueue(Message("UPLOAD_FILE", data, frameId, data.StatusCode));

    /// <summary>
    /// Answers a policy message by echoing its name and frame id with status 200 and an empty
    /// payload.
    /// </summary>
    public void SendC10MessageResponse(LensDeviceC10PolicyMessage policyMessage) =>
        Enqueue(Message(policyMessage.Name, new { }, policyMessage.FrameId, 200));

    /// <summary>
    /// Status stays null when no code is given, and statusCode 200 gives Status.Code 200; EventTime
    /// is taken when the message is queued, not when it is sent.
    /// </summary>
    private OutgoingLensMessage Message(string type, object payload, string? frameId = null, int? statusCode = null) => new()
    {
        Type = type,
        FrameId = frameId,
        Status = statusCode == null ? null : new ResponseStatus { Code = statusCode.Value },
        EventTime = DateTime.UtcNow,
        ProxyAgent = clientContextProvider.ProxyAgent,
        Payload = payload
    };

    /// <summary>
    /// TryWrite on this unbounded channel doesn't block, and its result is ignored.
    /// </summary>
    private void Enqueue(OutgoingLensMessage message) => queue.Writer.TryWrite(message);

    private async Task SendQueuedMessagesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // On cancellation WaitToReadAsync throws OperationCanceledException, which the outer
            // catch turns into a quiet exit.
            while (await queue.Reader.WaitToReadAsync(cancellationToken))
            {
                // Peeked first, so a stop in the middle of a send keeps the message for the next start.
                if (!queue.Reader.TryPeek(out var message))
                {
                    // ClearMessages can empty the queue between the wait and the peek; going round
                    // again just waits for the next message.
                    continue;
                }

                try
                {
                    await lensDeviceClient.SendMessageAsync(message, cancellationToken);
                    // Not awaited, so forwarding runs alongside the next send, and it happens only
                    // after a successful send.
                    telemetryForwarder.BeginForwardTelemetryAsync(message, cancellationToken);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only while the loop is not being stopped; when the token is
                    // cancelled the exception isn't handled here, and the peeked message stays at
                    // the head.
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning(exception, "Sending {MessageType} to Lens failed", message.Type);
                    }

                    SendingMessageFailed?.Invoke(message, exception);
                    // The device client's UnauthorizedException means the hub refused the
                    // credentials; subscribers re-register, but this message is still dropped.
                    if (exception is UnauthorizedException)
                    {
                        ReRegisterNeeded?.Invoke();
                    }
                }

                // Removes the message just handled, whether it was sent or failed, so a failing
                // message is not retried.
                queue.Reader.TryRead(out _);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
