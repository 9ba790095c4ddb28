// Stand-in for the cloud's accounts: tenants, clients and their JWTs, registered devices and key exchanges (README).
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace Cloud;

// DailyCallSeconds: each app's call seconds on every day, for the call analytics.
public record TenantAccount(string TenantId, string TenantToken, Dictionary<string, long>? DailyCallSeconds = null);

// A client that may get a JWT from /oauth/token: one of the data file's, or one issued for a tenant token.
public record ClientAccount(string ClientId, string ClientSecret, string TenantId, string? Oid = null, string? Email = null, string? Name = null);

// A device that a registration mutation issued: DPS and the hub check SAS tokens with its key.
public record IssuedDevice(string DeviceId, string DeviceKey, string TenantId);

// What an exchangePublicKey left: the AES-256 key both sides derived and the server's vector (the CBC IV).
public record KeyExchange(string UserOID, string TenantToken, string ClientVector, byte[] Key, byte[] Vector);

// The data file's keys for accounts; each missing one is empty.
public record AccountsData(string? IdScope, List<TenantAccount>? Tenants, List<ClientAccount>? Clients);

/// <summary>The data file's tenants and clients, with what the server issued since it started.</summary>
public class Accounts
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly List<TenantAccount> tenants;
    private readonly List<ClientAccount> clients;
    private readonly ConcurrentDictionary<string, ClientAccount> issuedClients = new();
    private readonly ConcurrentDictionary<string, IssuedDevice> devices = new();
    private readonly ConcurrentDictionary<string, KeyExchange> keyExchanges = new();

    public Accounts(AccountsData data)
    {
        IdScope = data.IdScope ?? "";
        tenants = data.Tenants ?? [];
        clients = data.Clients ?? [];
    }

    public static Accounts Load(string path) =>
        new(JsonSerializer.Deserialize<AccountsData>(File.ReadAllText(path), JsonOptions) ?? throw new InvalidDataException($"{path} is empty"));

    public string IdScope { get; }

    public TenantAccount? FindTenant(string? tenantToken) => tenants.FirstOrDefault(t => t.TenantToken == tenantToken);

    public TenantAccount? FindTenantById(string tenantId) => tenants.FirstOrDefault(t => t.TenantId == tenantId);

    public ClientAccount? FindClient(string? clientId, string? clientSecret) =>
        clients.Concat(issuedClients.Values).FirstOrDefault(c => c.ClientId == clientId && c.ClientSecret == clientSecret);

    // The same tenant token gets the same client every time.
    public ClientAccount IssueClient(TenantAccount tenant) =>
        issuedClients.GetOrAdd(tenant.TenantToken, _ =>
        {
            var id = "client-" + Guid.NewGuid().ToString("N");
            return new ClientAccount(id, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), tenant.TenantId, id);
        });

    // A machine that passes its id keeps it (and its key) on every registration; otherwise a new id.
    public IssuedDevice Register(string? requestedId, string tenantId)
    {
        var id = string.IsNullOrEmpty(requestedId) ? Guid.NewGuid().ToString() : StableId(requestedId);
        return devices.AddOrUpdate(id,
            _ => new IssuedDevice(id, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), tenantId),
            (_, device) => device with { TenantId = tenantId });
    }

    public IssuedDevice? FindDevice(string deviceId) => devices.GetValueOrDefault(deviceId);

    public void Save(KeyExchange exchange) => keyExchanges[exchange.UserOID] = exchange;

    public KeyExchange? FindKeyExchange(string userOID) => keyExchanges.GetValueOrDefault(userOID);

    public IReadOnlyList<KeyExchange> KeyExchanges => keyExchanges.Values.ToArray();

    // Ids that fit a URL path segment as they are stay as they are; others become a hash of themselves.
    private static string StableId(string requestedId) =>
        requestedId.Length <= 128 && requestedId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or ':')
            ? requestedId
            : "device-" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(requestedId)))[..32];
}

/// <summary>
/// JWTs signed (HS256) with a key the server makes at start, so only its own tokens validate. They live
/// for the configuration key <c>TokenLifetimeSeconds</c> (default 3600).
/// </summary>
public class Tokens(IConfiguration configuration)
{
    private readonly SymmetricSecurityKey key = new(RandomNumberGenerator.GetBytes(32));

    public int LifetimeSeconds => Math.Max(1, configuration.GetValue("TokenLifetimeSeconds", 3600));

    // Claims sub (client id), tid, oid, iat, exp; email and name where the client has them.
    public string Issue(ClientAccount client)
    {
        var claims = new Dictionary<string, object> { ["sub"] = client.ClientId, ["tid"] = client.TenantId, ["oid"] = client.Oid ?? client.ClientId };
        if (client.Email is not null)
        {
            claims["email"] = client.Email;
        }
        if (client.Name is not null)
        {
            claims["name"] = client.Name;
        }
        var now = DateTime.UtcNow;
        return new JwtSecurityTokenHandler { SetDefaultTimesOnTokenCreation = false }.CreateEncodedJwt(new SecurityTokenDescriptor
        {
            Claims = claims,
            IssuedAt = now,
            Expires = now.AddSeconds(LifetimeSeconds),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
        });
    }

    // The JWT of the request's Authorization: Bearer header, else null.
    public static string? Bearer(HttpContext? context)
    {
        var header = context?.Request.Headers.Authorization.ToString() ?? "";
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    // The token's claims when this server signed it and it has not expired; else null and the reason.
    public ClaimsPrincipal? Validate(string? jwt, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(jwt))
        {
            error = "No bearer token";
            return null;
        }
        try
        {
            return new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(jwt, new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = key,
                ClockSkew = TimeSpan.Zero
            }, out _);
        }
        catch (SecurityTokenExpiredException)
        {
            error = "JWT expired";
        }
        catch (Exception exception) when (exception is SecurityTokenInvalidSignatureException or SecurityTokenSignatureKeyNotFoundException)
        {
            error = "JWT not signed by this server";
        }
        catch (Exception exception) when (exception is SecurityTokenException or ArgumentException)
        {
            error = "JWT not valid: " + exception.GetType().Name;
        }
        return null;
    }
}
