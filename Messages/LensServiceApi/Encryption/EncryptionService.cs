using System.Security.Cryptography;
using System.Text;
using LensControlService.Interfaces.Encryption;

namespace LensControlService.LensServiceApi.Encryption;

/// <summary>
/// Hybrid encryption of the socket messages: each text is encrypted with a fresh AES key, which
/// travels wrapped with the peer's RSA public key. Each instance holds its own RSA key pair and
/// unwraps with it what peers encrypt for its PublicKey.
/// </summary>
public class EncryptionService : IEncryptionService, IDisposable
{
    private readonly RSA rsa = RSA.Create(2048);

#if NET // .NET Framework writes no PEM; the tray (net48) never hands its key to a peer.
    /// <summary>
    /// This instance's public key in PEM, for a peer to import.
    /// </summary>
    public string PublicKey => rsa.ExportSubjectPublicKeyInfoPem();
#endif

    public string HybridEncryptString(string plainText, RSA peerPublicKey)
    {
        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var wrappedKey = peerPublicKey.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        return Convert.ToBase64String(wrappedKey.Concat(aes.IV).Concat(cipherBytes).ToArray());
    }

    public string DecryptString(string cipherText)
    {
        var data = Convert.FromBase64String(cipherText);
        var keyLength = rsa.KeySize / 8;
        using var aes = Aes.Create();
        aes.Key = rsa.Decrypt(data.Take(keyLength).ToArray(), RSAEncryptionPadding.OaepSHA256);
        aes.IV = data.Skip(keyLength).Take(aes.BlockSize / 8).ToArray();
        using var decryptor = aes.CreateDecryptor();
        var cipherOffset = keyLength + aes.IV.Length;
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, cipherOffset, data.Length - cipherOffset));
    }

    public void Dispose()
    {
        rsa.Dispose();
        GC.SuppressFinalize(this);
    }
}
