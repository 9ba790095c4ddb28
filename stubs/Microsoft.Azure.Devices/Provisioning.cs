// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: device provisioning (DPS) registration over HTTP.
using System.Net;
using System.Net.Http.Json;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Client
{
    public enum ProvisioningRegistrationStatusType
    {
        Unassigned,
        Assigning,
        Assigned,
        Failed,
        Disabled,
    }

    /// <summary>The provisioning service's answer: the device id and the hub it was assigned to.</summary>
    public class DeviceRegistrationResult
    {
        public string? RegistrationId { get; init; }

        public string? DeviceId { get; init; }

        /// <summary>Host (and port) of the assigned hub, without a scheme.</summary>
        public string? AssignedHub { get; init; }

        public ProvisioningRegistrationStatusType Status { get; init; }
    }

    /// <summary>Registers a device with the provisioning service under an id scope.</summary>
    public class ProvisioningDeviceClient
    {
        private readonly string endpoint;
        private readonly string idScope;
        private readonly SecurityProviderSymmetricKey security;
        private readonly ProvisioningTransportHandler transport;

        private ProvisioningDeviceClient(string endpoint, string idScope, SecurityProviderSymmetricKey security, ProvisioningTransportHandler transport)
        {
            this.endpoint = endpoint;
            this.idScope = idScope;
            this.security = security;
            this.transport = transport;
        }

        /// <param name="globalDeviceEndpoint">A base URL such as <c>http://127.0.0.1:5180</c>; a bare host gets https (http when it is a loopback address).</param>
        public static ProvisioningDeviceClient Create(string globalDeviceEndpoint, string idScope, SecurityProvider securityProvider, ProvisioningTransportHandler transport)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(globalDeviceEndpoint);
            ArgumentException.ThrowIfNullOrWhiteSpace(idScope);
            ArgumentNullException.ThrowIfNull(transport);
            // Only symmetric keys are accepted; the SDK also registers with TPM and X.509 security
            // providers.
            if (securityProvider is not SecurityProviderSymmetricKey symmetricKey)
            {
                throw new ArgumentException("Only a SecurityProviderSymmetricKey is supported.", nameof(securityProvider));
            }

            // The SDK takes a host name and always uses https; this stub also takes a full base
            // URL, and gives a bare loopback host http.
            string endpoint = globalDeviceEndpoint.Contains("://") ? globalDeviceEndpoint.TrimEnd('/') : Endpoints.BaseUrl(globalDeviceEndpoint);
            return new ProvisioningDeviceClient(endpoint, idScope, symmetricKey, transport);
        }

        /// <summary>PUT <c>{endpoint}/{idScope}/registrations/{registrationId}/register</c>, signed with the primary key.</summary>
        public async Task<DeviceRegistrationResult> RegisterAsync(CancellationToken cancellationToken = default)
        {
            string registrationId = security.GetRegistrationID();
            string resource = $"{idScope}/registrations/{registrationId}";
            using var request = new HttpRequestMessage(HttpMethod.Put,
                $"{endpoint}/{Uri.EscapeDataString(idScope)}/registrations/{Uri.EscapeDataString(registrationId)}/register")
            {
                Content = JsonContent.Create(new { registrationId }, options: Endpoints.Json),
            };
            request.Headers.TryAddWithoutValidation("Authorization", Endpoints.SasToken(resource, security.GetPrimaryKey(), "registration"));

            HttpResponseMessage response;
            try
            {
                response = await transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                throw new IotHubException($"Provisioning of {registrationId} at {endpoint} failed: {exception.Message}", exception);
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedException($"Provisioning of {registrationId} was refused: 401 Unauthorized");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new IotHubException($"Provisioning of {registrationId} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                }

                // The answer to the PUT is taken as the final registration, with no polling of the
                // operation status while it is assigning, as the SDK does.
                return await response.Content.ReadFromJsonAsync<DeviceRegistrationResult>(Endpoints.Json, cancellationToken).ConfigureAwait(false)
                    ?? throw new IotHubException($"Provisioning of {registrationId} answered no registration");
            }
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client.Transport
{
    /// <summary>How the provisioning client reaches the service.</summary>
    public abstract class ProvisioningTransportHandler : IDisposable
    {
        internal abstract Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Provisioning over HTTP(S).</summary>
    public class ProvisioningTransportHandlerHttp : ProvisioningTransportHandler
    {
        private readonly HttpClient httpClient = new();

        internal override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => httpClient.SendAsync(request, cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                httpClient.Dispose();
            }
        }
    }
}
