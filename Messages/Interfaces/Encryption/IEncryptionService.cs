using System.Security.Cryptography;

namespace LensControlService.Interfaces.Encryption;

public interface IEncryptionService
{
    /// <summary>
    /// Encrypts the text for the owner of the given public key.
    /// </summary>
    string HybridEncryptString(string plainText, RSA peerPublicKey);

    /// <summary>
    /// Decrypts a text that a peer encrypted with this service's public key.
    /// </summary>
    string DecryptString(string cipherText);
}
