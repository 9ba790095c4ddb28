using System.Security.Cryptography;
using System.Text;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;

namespace LensControlService.CloudConnectivity.Encryption;

/// <summary>
/// Agrees keys with the cloud: the client sends a new P-256 public key (base64
/// SubjectPublicKeyInfo) and a random vector, the cloud answers its public key and the vector to
/// use, and both sides take DeriveKeyFromHash(other key, SHA256) as the AES-256 key.
/// </summary>
public class LensEncryption : ILensEncryption
{
    private readonly ILogger<LensEncryption> logger;
    private readonly IGraphQlQuery graphQlQuery;

    public LensEncryption(ILogger<LensEncryption> logger, IGraphQlQuery graphQlQuery)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
    }

    public async Task<EncryptionKey> GetEncryptionKeyAsync(string userOID, string tenantToken, CancellationToken cancellationToken)
    {
        using var clientKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var clientVector = RandomNumberGenerator.GetBytes(16);

        var response = await graphQlQuery.ExchangePublicKeyAsync(Convert.ToBase64String(clientVector),
            Convert.ToBase64String(clientKey.ExportSubjectPublicKeyInfo()), userOID, tenantToken, cancellationToken).ConfigureAwait(false);

        // The local catalog answers null; the cloud answers success false for a tenant token it does not know.
        var exchange = response?.ExchangePublicKey;
        if (exchange is null || !exchange.Success || string.IsNullOrEmpty(exchange.ServerPublicKey) || string.IsNullOrEmpty(exchange.ServerVector))
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Public key exchange for {UserOID} failed", DataMaskerHelper.MaskAndTruncateToken(userOID, 10));
            }
            throw new InvalidOperationException("Public key exchange with the cloud failed");
        }

        using var serverKey = ECDiffieHellman.Create();
        serverKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(exchange.ServerPublicKey), out _);
        var key = clientKey.DeriveKeyFromHash(serverKey.PublicKey, HashAlgorithmName.SHA256);

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Encryption key agreed for {UserOID}", DataMaskerHelper.MaskAndTruncateToken(userOID, 10));
        }
        return new EncryptionKey(key, Convert.FromBase64String(exchange.ServerVector));
    }

    public string Encrypt(string plainText, EncryptionKey key)
    {
        using var aes = Aes.Create();
        aes.Key = key.Key;
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), key.Vector));
    }
}
