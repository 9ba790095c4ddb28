using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel
{
    /// <summary>
    /// Answers of the cloud queries that the local catalog doesn't serve; their members come with
    /// the parts that read them.
    /// </summary>
    public class CallDurationResponse
    {
    }

    public class RootGetMyIp
    {
    }

    public class UserInvites
    {
    }

    public class UserInvitesResponse
    {
        public UserInvites? UserInvites { get; set; }
    }

    public class TenantAccessorAcceptUserInviteResponse
    {
        [JsonPropertyName("acceptUserInvite")]
        public UserInviteData? UserInviteData { get; set; }
    }

    public class TenantAccessorDeclineUserInviteResponse
    {
        [JsonPropertyName("rejectUserInvite")]
        public UserInviteData? UserInviteData { get; set; }
    }

    public class UserInviteData
    {
        public UserInvite? Invite { get; set; }
    }

    public class UserInvite
    {
        public string Id { get; set; } = string.Empty;
    }

    public class GlobalSettingsResponse
    {
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel
{
    public class ClientCredentialsFromTenantTokenModelRootObject
    {
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel
{
    public class ExchangePublicKeyModelRootObject
    {
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel
{
    public class RegisteredDeviceModelRootObject
    {
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel
{
    public class RegisteredEndUserDeviceForTenantModelRootObject
    {
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel
{
    public class RegisteredEndUserDeviceModelRootObject
    {
    }
}
