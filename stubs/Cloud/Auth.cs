// Stand-in for the cloud's token endpoint and its registration and key-exchange mutations (README).
using System.Security.Cryptography;
using System.Text;
using GraphQL;

namespace Cloud;

public static class Auth
{
    // The mutations the service sends; Catalog.CreateSchema adds them to the catalog's types.
    public const string Sdl = """
        type Mutation {
            registerEndUserDevice(device: EndUserDeviceInput!): DeviceRegistration
            registerEndUserDeviceForTenant(registerRequest: EndUserDeviceForTenantInput!): DeviceRegistration
            registerMTRDevice(device: MTRDeviceInput!): DeviceRegistration
            clientCredentialsFromTenantToken(tenantToken: String!): ClientCredentials
            exchangePublicKey(clientVector: String!, clientPublicKey: String!, userOID: String!, tenantToken: String!): PublicKeyExchange
        }

        type DeviceRegistration { error: String success: Boolean! deviceId: String deviceKey: String idScope: String tenantId: String }
        type ClientCredentials { id: String! secret: String! }
        type PublicKeyExchange { success: Boolean! serverPublicKey: String serverVector: String }

        input EndUserDeviceInput { deviceId: String tenantId: String }
        input EndUserDeviceForTenantInput { deviceId: String tenantToken: String }
        input MTRDeviceInput { deviceId: String deviceName: String sipMailbox: String token: String tenantToken: String roomType: String }
        """;

    /// <summary>Maps <c>POST /oauth/token</c> (client credentials) and the key-exchange test routes.</summary>
    public static void MapAuth(this WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Cloud");
        var accounts = app.Services.GetRequiredService<Accounts>();
        var tokens = app.Services.GetRequiredService<Tokens>();

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            if (form?["grant_type"].ToString() != "client_credentials")
            {
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            }
            var client = accounts.FindClient(form["client_id"], form["client_secret"]);
            logger.LogInformation("Token request of client {ClientId}: {Result}", form["client_id"].ToString(), client is null ? "invalid_client" : "issued");
            return client is null
                ? Results.Json(new { error = "invalid_client" }, statusCode: 401)
                : Results.Json(new { access_token = tokens.Issue(client), token_type = "Bearer", expires_in = tokens.LifetimeSeconds });
        });

        app.MapGet("/test/keys", () => accounts.KeyExchanges.Select(k => new
        {
            userOID = k.UserOID, tenantToken = k.TenantToken, clientVector = k.ClientVector,
            key = Convert.ToBase64String(k.Key), vector = Convert.ToBase64String(k.Vector)
        }));
        app.MapPost("/test/decrypt", (DecryptRequest request) =>
        {
            if (accounts.FindKeyExchange(request.UserOID) is not { } exchange)
            {
                return Results.NotFound();
            }
            try
            {
                using var aes = Aes.Create();
                aes.Key = exchange.Key;
                var plain = aes.DecryptCbc(Convert.FromBase64String(request.CipherText), exchange.Vector);
                return Results.Json(new { plainText = Encoding.UTF8.GetString(plain) });
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            {
                return Results.Json(new { error = exception.Message }, statusCode: 400);
            }
        });
    }
}

public record DecryptRequest(string UserOID, string CipherText);

public record RegistrationAnswer(bool Success, string? Error, string? DeviceId = null, string? DeviceKey = null, string? IdScope = null, string? TenantId = null);
public record ClientCredentialsAnswer(string Id, string Secret);
public record KeyExchangeAnswer(bool Success, string? ServerPublicKey = null, string? ServerVector = null);

public class EndUserDeviceInput
{
    public string? DeviceId { get; set; }
    public string? TenantId { get; set; }
}

public class EndUserDeviceForTenantInput
{
    public string? DeviceId { get; set; }
    public string? TenantToken { get; set; }
}

public class MtrDeviceInput
{
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? SipMailbox { get; set; }
    public string? Token { get; set; }
    public string? TenantToken { get; set; }
    public string? RoomType { get; set; }
}

// A registration that fails answers success false with the reason, not a GraphQL error.
[GraphQLMetadata("Mutation")]
public class MutationResolver(Accounts accounts, Tokens tokens, IHttpContextAccessor http, ILogger<MutationResolver> logger)
{
    // The user's JWT comes as the request's Authorization: Bearer header; the tenant is its tid claim.
    public RegistrationAnswer RegisterEndUserDevice(EndUserDeviceInput device) =>
        Register(device.DeviceId, TenantOfJwt(Tokens.Bearer(http.HttpContext), out var error), error);

    public RegistrationAnswer RegisterEndUserDeviceForTenant(EndUserDeviceForTenantInput registerRequest) =>
        Register(registerRequest.DeviceId, accounts.FindTenant(registerRequest.TenantToken)?.TenantId, "Unknown tenant token");

    // A room registers with its tenant token, or else with a JWT of this server as its token.
    [GraphQLMetadata("registerMTRDevice")]
    public RegistrationAnswer RegisterMtrDevice(MtrDeviceInput device)
    {
        var tenantId = accounts.FindTenant(device.TenantToken)?.TenantId;
        var error = "Unknown tenant token";
        if (tenantId is null && !string.IsNullOrEmpty(device.Token))
        {
            tenantId = TenantOfJwt(device.Token, out error);
        }
        return Register(device.DeviceId, tenantId, error);
    }

    public ClientCredentialsAnswer ClientCredentialsFromTenantToken(string tenantToken)
    {
        var tenant = accounts.FindTenant(tenantToken) ?? throw new ExecutionError("Unknown tenant token");
        var client = accounts.IssueClient(tenant);
        return new ClientCredentialsAnswer(client.ClientId, client.ClientSecret);
    }

    // ECDH P-256: both sides use DeriveKeyFromHash(other, SHA256) as the AES-256 key and the server's
    // vector as the CBC IV. The key is kept per user for the test routes.
    public KeyExchangeAnswer ExchangePublicKey(string clientVector, string clientPublicKey, string userOID, string tenantToken)
    {
        if (accounts.FindTenant(tenantToken) is null)
        {
            logger.LogInformation("Key exchange for {UserOID} refused: unknown tenant token", userOID);
            return new KeyExchangeAnswer(false);
        }
        try
        {
            using var client = ECDiffieHellman.Create();
            client.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clientPublicKey), out _);
            using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var vector = RandomNumberGenerator.GetBytes(16);
            accounts.Save(new KeyExchange(userOID, tenantToken, clientVector, server.DeriveKeyFromHash(client.PublicKey, HashAlgorithmName.SHA256), vector));
            logger.LogInformation("Key exchange for {UserOID}", userOID);
            return new KeyExchangeAnswer(true, Convert.ToBase64String(server.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(vector));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException)
        {
            logger.LogInformation("Key exchange for {UserOID} refused: {Reason}", userOID, exception.Message);
            return new KeyExchangeAnswer(false);
        }
    }

    private string? TenantOfJwt(string? jwt, out string error)
    {
        var principal = tokens.Validate(jwt, out error);
        var tenantId = principal?.FindFirst("tid")?.Value;
        if (principal is not null && tenantId is null)
        {
            error = "JWT has no tid claim";
        }
        return tenantId;
    }

    private RegistrationAnswer Register(string? deviceId, string? tenantId, string error)
    {
        if (tenantId is null)
        {
            logger.LogInformation("Registration of {DeviceId} refused: {Error}", deviceId, error);
            return new RegistrationAnswer(false, error);
        }
        var device = accounts.Register(deviceId, tenantId);
        logger.LogInformation("Registered device {DeviceId} of tenant {TenantId}", device.DeviceId, tenantId);
        return new RegistrationAnswer(true, null, device.DeviceId, device.DeviceKey, accounts.IdScope, tenantId);
    }
}
