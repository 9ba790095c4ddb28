namespace LensControlService.CloudConnectivity.Encryption;

/// <summary>
/// An AES-256 key agreed with the cloud for one user, with the CBC IV the cloud chose.
/// </summary>
public record EncryptionKey(byte[] Key, byte[] Vector);

/// <summary>
/// Encrypts user data so that only the cloud can read it, with a key agreed through the cloud's
/// exchangePublicKey mutation.
/// </summary>
public interface ILensEncryption
{
    /// <summary>
    /// Agrees a new key with the cloud for the user (ECDH P-256); throws when the cloud refuses.
    /// </summary>
    Task<EncryptionKey> GetEncryptionKeyAsync(string userOID, string tenantToken, CancellationToken cancellationToken);

    /// <summary>
    /// Base64 of the AES-CBC (PKCS7) cipher text of the UTF-8 text.
    /// </summary>
    string Encrypt(string plainText, EncryptionKey key);
}
