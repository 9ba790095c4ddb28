// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: the device's hub client over HTTP.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client;

/// <summary>
/// A device's connection to its hub: events up, cloud-to-device messages down (long-polled),
/// reported twin properties and file uploads. Every request carries a SAS token computed from the
/// device key. The status handler hears Connected after a call succeeds while not connected, and
/// Disconnected when a call fails at the transport or with 401/5xx while connected.
/// </summary>
public sealed class DeviceClient : IAsyncDisposable, IDisposable
{
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string hub;
    private readonly string devicePath;
    private readonly DeviceAuthenticationWithRegistrySymmetricKey auth;
    private readonly Lock gate = new();
    private ConnectionStatusChangesHandler? handler;
    private bool connected;
    private bool disposed;

    private DeviceClient(string hub, DeviceAuthenticationWithRegistrySymmetricKey auth)
    {
        this.hub = hub;
        this.auth = auth;
        devicePath = $"{Endpoints.BaseUrl(hub)}/devices/{Uri.EscapeDataString(auth.DeviceId)}";
    }

    /// <param name="hostname">The hub's host and port, without a scheme, e.g. <c>127.0.0.1:5180</c>.</param>
    public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostname);
        // Only symmetric key authentication is accepted here; the SDK's Create also takes other
        // IAuthenticationMethod kinds, such as token and X.509 authentication.
        if (authenticationMethod is not DeviceAuthenticationWithRegistrySymmetricKey symmetricKey)
        {
            throw new ArgumentException("Only DeviceAuthenticationWithRegistrySymmetricKey is supported.", nameof(authenticationMethod));
        }

        // The client always talks HTTP to the hub here, whereas the SDK's Create without a
        // transport type uses AMQP.
        return new DeviceClient(hostname, symmetricKey);
    }

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler statusChangesHandler)
    {
        lock (gate)
        {
            handler = statusChangesHandler;
        }
    }

    public async Task SendEventAsync(Message message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        var content = new ByteArrayContent(message.GetBytes());
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(message.ContentType ?? "application/octet-stream");
        if (message.ContentEncoding != null)
        {
            content.Headers.TryAddWithoutValidation("iothub-contentencoding", message.ContentEncoding);
        }

        using var response = await SendAsync(HttpMethod.Post, "/messages/events", content, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for a cloud-to-device message, long-polling the hub (which holds each request up to
    /// 20 s) again and again until one comes or the token is cancelled.
    /// </summary>
    public async Task<Message?> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            using var response = await SendAsync(HttpMethod.Get, "/messages/devicebound", null, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.NoContent)
            {
                return new Message(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
                {
                    LockToken = Header(response, "ETag")?.Trim('"'),
                    MessageId = Header(response, "iothub-messageid"),
                    ContentType = response.Content.Headers.ContentType?.MediaType,
                };
            }
        }
    }

    /// <summary>Deletes the received message from the hub by its lock token.</summary>
    public async Task CompleteAsync(Message message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        using var response = await SendAsync(HttpMethod.Delete, $"/messages/devicebound/{Uri.EscapeDataString(message.LockToken ?? string.Empty)}",
            null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Merges the properties into the device's reported twin.</summary>
    public async Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reportedProperties);
        var content = new StringContent(reportedProperties.ToJson(), Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Patch, "/twin/properties/reported", content, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await SendAsync(HttpMethod.Post, "/files", JsonContent.Create(request, options: Endpoints.Json), cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<FileUploadSasUriResponse>(Endpoints.Json, cancellationToken).ConfigureAwait(false)
            ?? throw new IotHubException("The hub answered no file upload SAS URI");
    }

    public async Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notification);
        using var response = await SendAsync(HttpMethod.Post, "/files/notifications", JsonContent.Create(notification, options: Endpoints.Json),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stops using the hub; a connected client reports Disabled (Client_Close).</summary>
    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        // Only the status handler hears of the close; nothing is sent to the hub, whereas the
        // SDK's CloseAsync closes its transport connection.
        Report(null, ConnectionStatusChangeReason.Client_Close);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        Dispose();
    }

    public void Dispose()
    {
        Report(null, ConnectionStatusChangeReason.Client_Close);
        disposed = true;
        httpClient.Dispose();
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        using var request = new HttpRequestMessage(method, devicePath + path) { Content = content };
        request.Headers.TryAddWithoutValidation("Authorization", Endpoints.SasToken($"{hub}/devices/{auth.DeviceId}", auth.Key));

        HttpResponseMessage response;
        try
        {
            // A failed or rejected request is not tried again; the error goes straight to the
            // caller, unlike the SDK, whose default retry policy retries transient failures with
            // backoff.
            response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            Report(false, ConnectionStatusChangeReason.Communication_Error);
            throw new IotHubException($"{method} {path} to {hub} failed: {exception.Message}", exception);
        }

        if (response.IsSuccessStatusCode)
        {
            Report(true, ConnectionStatusChangeReason.Connection_Ok);
            return response;
        }

        using (response)
        {
            string answer = $"{method} {path} to {hub} answered {(int)response.StatusCode} {response.ReasonPhrase}";
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Report(false, ConnectionStatusChangeReason.Bad_Credential);
                throw new UnauthorizedException(answer);
            }

            if ((int)response.StatusCode >= 500)
            {
                Report(false, ConnectionStatusChangeReason.Communication_Error);
            }

            throw new IotHubException(answer);
        }
    }

    /// <summary>Tells the handler of a change: true = Connected, false = Disconnected, null = Disabled (closed).</summary>
    private void Report(bool? nowConnected, ConnectionStatusChangeReason reason)
    {
        ConnectionStatusChangesHandler? toCall;
        lock (gate)
        {
            if (connected == (nowConnected == true) || disposed)
            {
                return;
            }

            connected = nowConnected == true;
            toCall = handler;
        }

        toCall?.Invoke(nowConnected switch { true => ConnectionStatus.Connected, false => ConnectionStatus.Disconnected, null => ConnectionStatus.Disabled }, reason);
    }

    private static string? Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
}
