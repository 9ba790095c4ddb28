using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.CloudConnectivity.DeviceRegistration;

/// <summary>
/// Registers the device with the provisioning service at Lens:GlobalDeviceEndpoint over HTTP, and
/// authenticates it to its hub with its symmetric key.
/// </summary>
public class DeviceRegistration : IDeviceRegistration
{
    private readonly ILogger<DeviceRegistration> logger;
    private readonly string globalDeviceEndpoint;

    public DeviceRegistration(IOptions<LensOptions> lensOptions, ILogger<DeviceRegistration> logger)
    {
        this.logger = logger;
        globalDeviceEndpoint = lensOptions.Value.GlobalDeviceEndpoint;
    }

    /// <inheritdoc/>
    public IAuthenticationMethod GetAuthenticationMethod(string deviceId, SecurityProviderSymmetricKey securityProvider)
        => new DeviceAuthenticationWithRegistrySymmetricKey(deviceId, securityProvider.GetPrimaryKey());

    /// <inheritdoc/>
    public async Task<DeviceRegistrationResult> CreateDeviceRegistration(string idScope, SecurityProviderSymmetricKey securityProvider)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Registering {RegistrationId} at {GlobalDeviceEndpoint} in id scope {IdScope}",
                securityProvider.GetRegistrationID(), globalDeviceEndpoint, idScope);
        }

        using var transport = new ProvisioningTransportHandlerHttp();
        var provisioningClient = ProvisioningDeviceClient.Create(globalDeviceEndpoint, idScope, securityProvider, transport);
        DeviceRegistrationResult result = await provisioningClient.RegisterAsync();

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Registration of {RegistrationId} ended {Status}", result.RegistrationId, result.Status);
        }

        return result;
    }
}
