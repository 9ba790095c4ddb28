/*
 * Gives the cloud's GraphQL answers the shape that System.Text.Json binds them into. Each root
 * object's property carries the name of the query or mutation field, and the nested types follow
 * the nesting of the answer. Non-nullable members start as empty strings, empty lists or new
 * objects, so a field the answer omits leaves a usable default. Nullable members stay null when
 * their field is missing. The three device registration roots share RegisteredDevice and differ
 * only in the mutation field that holds it.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel
{
    /// <summary>
    /// Answers of the cloud queries that the local catalog doesn't serve; their members come with
    /// the parts that read them.
    /// </summary>
    public class CallDurationResponse
    {
        /// <summary>
        /// Each level starts as a new object, so reading down to ByApp meets no null when the
        /// answer omits a level. An answer without data gives an empty ByApp list.
        /// </summary>
        public CallDurationTenant Tenant { get; set; } = new();
    }

    public class CallDurationTenant
    {
        public CallDurationAnalytics Analytics { get; set; } = new();
    }

    public class CallDurationAnalytics
    {
        public CallDuration CallDuration { get; set; } = new();
    }

    public class CallDuration
    {
        public List<CallDurationByApp> ByApp { get; set; } = [];
    }

    public class CallDurationByApp
    {
        public string AppName { get; set; } = string.Empty;
        public List<CallDurationTimeSeries> TimeSeries { get; set; } = [];
        /// <summary>
        /// The app's total is bound as sent, apart from its TimeSeries entries. Nothing here sums
        /// those entries.
        /// </summary>
        public long TotalSeconds { get; set; }
    }

    public class CallDurationTimeSeries
    {
        public long TotalSeconds { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class RootGetMyIp
    {
        public GetMyIp? GetMyIp { get; set; }
    }

    public class GetMyIp
    {
        public string? Ip { get; set; }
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
        /// <summary>
        /// The attribute binds the mutation's acceptUserInvite field to this property. The decline
        /// response below has the same shape but reads rejectUserInvite.
        /// </summary>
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

    /// <summary>
    /// The answer of each device registration mutation.
    /// </summary>
    public class RegisteredDevice
    {
        /// <summary>
        /// Success and Error carry the outcome of the mutation. The id, key, scope and tenant
        /// members default to empty strings, so an answer that leaves them out yields empty values
        /// rather than null.
        /// </summary>
        public bool Success { get; set; }
        public string Error { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceKey { get; set; } = string.Empty;
        public string IdScope { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel
{
    public class ClientCredentialsFromTenantTokenModelRootObject
    {
        public ClientCredentialsFromTenantToken ClientCredentialsFromTenantToken { get; set; } = new();
    }

    public class ClientCredentialsFromTenantToken
    {
        public string Id { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel
{
    public class ExchangePublicKeyModelRootObject
    {
        public ExchangePublicKey ExchangePublicKey { get; set; } = new();
    }

    public class ExchangePublicKey
    {
        public bool Success { get; set; }
        public string ServerPublicKey { get; set; } = string.Empty;
        public string ServerVector { get; set; } = string.Empty;
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel
{
    public class RegisteredDeviceModelRootObject
    {
        /// <summary>
        /// The property name is the mutation field that the answer is bound from. The two end-user
        /// registration roots differ from this one only in that name.
        /// </summary>
        public RegisteredDevice RegisterMTRDevice { get; set; } = new();
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel
{
    public class RegisteredEndUserDeviceForTenantModelRootObject
    {
        public RegisteredDevice RegisterEndUserDeviceForTenant { get; set; } = new();
    }
}

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel
{
    public class RegisteredEndUserDeviceModelRootObject
    {
        public RegisteredDevice RegisterEndUserDevice { get; set; } = new();
    }
}
