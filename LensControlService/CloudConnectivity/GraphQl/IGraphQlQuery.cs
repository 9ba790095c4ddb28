/*
 * Declares the single contract through which the service asks the catalog for data. It covers
 * firmware, call usage, the public IP, device registration, client credentials, key exchange,
 * tenant invitations, product catalog and image data, and supported settings. Every call takes a
 * CancellationToken and returns a bound answer type from the data model. Tenant and user calls
 * take a jwt or a tenant token alongside their arguments. QueryFailed gives implementations a way
 * to report a failed query beyond the returned task, so callers that must react can subscribe to
 * it.
 */
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;
using LensControlService.Events;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// The cloud catalog's queries: GraphQlQuery asks the cloud, LocalProductCatalogQuery a local
/// folder.
/// </summary>
public interface IGraphQlQuery
{
    /// <summary>
    /// Raised with an optional text; subscribers must accept null.
    /// </summary>
    event Action<string?> QueryFailed;

    /// <summary>
    /// timeStart and timeEnd bound the usage window. The answer splits the seconds per app and per
    /// time entry.
    /// </summary>
    Task<CallDurationResponse> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken);
    Task<FirmwareResponse> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken);
    Task<FirmwareResponse> GetSteppedFirmwareInfoAsync(string pid, string? currentVersion, string? targetVersion, CancellationToken cancellationToken);
    /// <summary>
    /// The device's component versions go with pid and an optional version. The answer pairs the
    /// matched version with the product's software.
    /// </summary>
    Task<MatchedFirmwareResponse> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string? version, CancellationToken cancellationToken);
    Task<FirmwareResponse> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken);
    Task<FirmwareResponse> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);
    Task<FirmwareResponse> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);
    Task<RootGetMyIp> GetMyPublicIpAsync(CancellationToken cancellationToken);
    Task<RegisteredDeviceModelRootObject> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken);
    /// <summary>
    /// One of the few calls here with a nullable result, so callers must expect null.
    /// </summary>
    Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken);
    Task<RegisteredEndUserDeviceForTenantModelRootObject> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken);
    Task<RegisteredEndUserDeviceModelRootObject> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken);
    Task<ClientCredentialsFromTenantTokenModelRootObject> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken);
    /// <summary>
    /// Sends the client's vector and public key. The answer returns the server's key and vector
    /// with a Success flag.
    /// </summary>
    Task<ExchangePublicKeyModelRootObject> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken);
    Task<UserInvites?> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken);
    Task<InvitationResult> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken);
    Task<InvitationResult> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken);
    Task<ProductImagesCatalogResponse?> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken);
    Task<GlobalSettingsResponse> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);
}
