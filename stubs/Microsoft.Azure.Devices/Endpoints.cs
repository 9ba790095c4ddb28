// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: base URLs and SAS tokens shared by the hub and provisioning clients.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Azure.Devices;

internal static class Endpoints
{
    /// <summary>camelCase JSON, enums as their names (read in any case).</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// <c>http://{host}</c> when the host part (before any port or path) is a loopback address
    /// (127.x.x.x, localhost, [::1]), else <c>https://{host}</c>.
    /// </summary>
    internal static string BaseUrl(string host)
    {
        string authority = host.Split('/')[0];
        bool loopback = Uri.TryCreate("http://" + authority, UriKind.Absolute, out Uri? uri) && uri.IsLoopback;
        return (loopback ? "http://" : "https://") + host.TrimEnd('/');
    }

    /// <summary>
    /// <c>SharedAccessSignature sr={ENC(resource)}&amp;sig={ENC(HMACSHA256)}&amp;se={expiry}[&amp;skn={keyName}]</c>,
    /// with the resource lower-cased before it is escaped and an expiry one hour from now.
    /// </summary>
    internal static string SasToken(string resource, string base64Key, string? keyName = null)
    {
        string sr = Uri.EscapeDataString(resource.ToLowerInvariant());
        long expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        byte[] signature = HMACSHA256.HashData(Convert.FromBase64String(base64Key), Encoding.UTF8.GetBytes($"{sr}\n{expiry}"));
        string token = $"SharedAccessSignature sr={sr}&sig={Uri.EscapeDataString(Convert.ToBase64String(signature))}&se={expiry}";
        return keyName == null ? token : $"{token}&skn={keyName}";
    }
}
