using LensControlService.CloudConnectivity.BlobStorageClient;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs;
using Azure;
using Azure.Storage;
using Microsoft.Azure.Devices.Client.Exceptions;
using LensControlService.CloudConnectivity.DeviceClient;

namespace LensControlService.CloudConnectivity.LensMessaging
{
    public class LensDeviceClient : ILensDeviceClient, IAsyncDisposable
    {
        private readonly ILogger<LensDeviceClient> logger;
        private readonly IBlobClientFactory factory;
        private IDeviceClient? deviceClient;

        /// <summary>
        /// Create a new instance of the Lens Device Client instance.
        /// </summary>
        /// <param name="logger">Logger object to log diagnostic data</param>
        public LensDeviceClient(ILogger<LensDeviceClient> logger, IBlobClientFactory factory)
        {
            this.logger = logger;
            this.factory = factory;
        }

        /// <summary>
        /// Initializes an IoT Hub client capable of sending and receiving data from the cloud-side IoT Hub.
        /// </summary>
        /// <param name="deviceClient">Device client to use</param>
        public void Initialize(IDeviceClient deviceClient)
        {
            this.deviceClient = deviceClient;
        }

        /// <summary>
        /// Initializes an IoT Hub client capable of sending and receiving data from the cloud-side IoT Hub.
        /// </summary>
        /// <param name="assignedHub">Assigned DPS hub</param>
        public void Initialize(string assignedHub, IAuthenticationMethod authenticationMethod)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation($"Initializing iot hub client to {assignedHub}");
            }

            // Disposes any earlier client first so re-initializing never leaves two hub
            // connections open.
            this.Reset();
            this.deviceClient = new AzureDeviceClient(assignedHub, authenticationMethod);
        }

        /// <inheritdoc/>
        public void Reset()
        {
            if (this.deviceClient == null)
            {
                return;
            }

            // The dispose task is started before the field is cleared, so other calls see an
            // uninitialized client while the old one is still shutting down.
            var disposed = this.deviceClient.DisposeAsync();
            this.deviceClient = null;

            // Blocks the caller until disposal finishes; a dispose failure surfaces here wrapped
            // in an AggregateException.
            disposed.AsTask().Wait();
        }

        /// <inheritdoc/>
        public async Task UpdateDeviceTwinAsync(TwinCollection twinCollection)
        {
            if (this.deviceClient == null)
            {
                throw new IOException("Device client is not initialized");
            }

            await this.deviceClient.UpdateDeviceTwinReportedPropertiesAsync(twinCollection);
        }

        /// <inheritdoc/>
        public async Task SendMessageAsync(object message, CancellationToken cancellationToken)
        {
            if (this.deviceClient == null)
            {
                throw new IOException("Device client is not initialized");
            }

            // Serialized as UTF-8 JSON to match the content type and encoding set on the message
            // below.
            string messageString = JsonSerializer.Serialize(message, Utilities.DefaultJsonOptions.Serialize);
            byte[] messageBytes = Encoding.UTF8.GetBytes(messageString);
            using var deviceClientMessage = new Microsoft.Azure.Devices.Client.Message(messageBytes);

            // The log copy uses separate options so what is logged can differ from what is sent.
            if (logger.IsEnabled(LogLevel.Trace))
            {
                this.logger.LogTrace($"{JsonSerializer.Serialize(message, Utilities.DefaultJsonOptions.SerializeForLogs)}");
            }

            deviceClientMessage.ContentType = "application/json";
            deviceClientMessage.ContentEncoding = "utf-8";
            await this.deviceClient.SendEventAsync(deviceClientMessage, cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<Microsoft.Azure.Devices.Client.Message?> ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            // Unlike the send and twin methods, there is no initialization check here.
            return await this.deviceClient.ReceiveCloudToDeviceMessageAsync(cancellationToken);
        }

        /// <inheritdoc/>
        public async Task CompleteAsync(Microsoft.Azure.Devices.Client.Message message, CancellationToken cancellationToken)
        {
            await this.deviceClient.CompleteAsync(message, cancellationToken);
        }

        /// <inheritdoc/>
        public async ValueTask DisposeAsync()
        {
            // Safe to call repeatedly; later calls return immediately once the client is cleared.
            if (this.deviceClient == null)
            {
                return;
            }

            await this.deviceClient.DisposeAsync();
            this.deviceClient = null;
        }

        /// <inheritdoc/>
        public async Task<UploadDiagnosticsData> UploadLogFilesToBlobStorage(Stream zippedLogs, string zipFileName, CancellationToken cancellation)
        {
            var fileUploadSasUriRequest = new FileUploadSasUriRequest
            {
                BlobName = zipFileName
            };

            // The hub issues the SAS URI and a correlation id for this blob name; the same
            // correlation id must be sent back in the completion notification.
            FileUploadSasUriResponse sasUri = await this.deviceClient.GetFileUploadSasUriAsync(fileUploadSasUriRequest, cancellation);
            var uploadUri = sasUri.GetBlobUri();
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug($"Uploading file {zipFileName} to Azure Storage");
                }

                var blobClient = this.factory.CreateBlobClient(uploadUri);
                // Rewinds the stream so a caller that just wrote the zip still uploads it from the
                // start; the stream must be seekable.
                zippedLogs.Position = 0;
                // With 1 MB initial and maximum transfer sizes, a 5 MB zip goes up as five 1 MB
                // blocks, at most two in flight at once.
                var blobTransferOptions = new Azure.Storage.StorageTransferOptions()
                {
                    MaximumConcurrency = 2,
                    InitialTransferSize = 1024 * 1024, // 1MB
                    MaximumTransferSize = 1024 * 1024, // 1MB
                };

                var uploadOptions = new BlobUploadOptions
                {
                    TransferOptions = blobTransferOptions
                };

                await blobClient.UploadAsync(zippedLogs, uploadOptions, cancellation);
            }
            catch (RequestFailedException exception)
            {
                // Status and message are kept so the hub notification and the returned result
                // carry the storage error unchanged.
                int exceptionStatus = exception.Status;
                var exceptionMessage = exception.Message;
                if (logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError($"Failed to upload file to Azure Storage due to {exception}");
                }

                var failedFileUploadCompletionNotification = new FileUploadCompletionNotification()
                {
                    // Mandatory. Must be the same value as the correlation id returned from IoT Hub.
                    CorrelationId = sasUri.CorrelationId,

                    // Mandatory. Will be present when service client receives this file upload notification.
                    IsSuccess = false,

                    // Optional, user defined status code. Will be present when service client receives this file upload notification.
                    StatusCode = exceptionStatus,

                    // Optional, user-defined status description. Will be present when service client receives this file upload notification.
                    StatusDescription = exceptionMessage
                };

                // Notify IoT Hub of upload failure.
                await this.deviceClient.CompleteFileUploadAsync(failedFileUploadCompletionNotification, cancellation);

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Notified IoT Hub that the file upload failed");
                }

                // The failure is reported through the return value rather than rethrown, so
                // callers must check StatusCode.
                return new UploadDiagnosticsData { StatusCode = exceptionStatus, Data = exceptionMessage };
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Successfully uploaded the file to Azure Storage");
            }

            var fileUploadCompletionNotification = new FileUploadCompletionNotification()
            {
                // Mandatory. Must be the same value as the correlation id returned from IoT Hub.
                CorrelationId = sasUri.CorrelationId,

                // Mandatory. Will be present when service client receives this file upload notification.
                IsSuccess = true,

                // Optional, user defined status code. Will be present when service client receives this file upload notification.
                StatusCode = 200,

                // Optional, user-defined status description. Will be present when service client receives this file upload notification.
                StatusDescription = "Success"
            };

            // Sent only after the upload returns without a storage error, so the hub reports
            // success only for blobs that were written.
            await this.deviceClient.CompleteFileUploadAsync(fileUploadCompletionNotification, cancellation);

            if(logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Notified IoT Hub that the file upload succeeded");
            }

            // Data is left unset on success; only failures carry a message.
            return new UploadDiagnosticsData { StatusCode = 200 };
        }

        /// <inheritdoc/>
        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler)
        {
            this.deviceClient.SetConnectionStatusChangesHandler(handler);
        }
    }
}
