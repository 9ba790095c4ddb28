using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.DeviceRegistration;

/// <summary>
/// Provisions the device and gives the credentials it connects to its hub with.
/// </summary>
public interface IDeviceRegistration
{
    /// <summary>
    /// The hub credentials of a device: its id with the provider's primary key.
    /// </summary>
    IAuthenticationMethod GetAuthenticationMethod(string deviceId, SecurityProviderSymmetricKey securityProvider);

    /// <summary>
    /// Registers the device with the provisioning service under an id scope; the result names the
    /// device id and the assigned hub.
    /// </summary>
    Task<DeviceRegistrationResult> CreateDeviceRegistration(string idScope, SecurityProviderSymmetricKey securityProvider);
}
