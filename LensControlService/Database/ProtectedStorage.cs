/*
 * Moves a plain JSON secrets file from the application folder into the key-value database in
 * encrypted form, and serves values from it. A transfer encrypts the file bytes with a new AES-CBC
 * key and IV, wraps the AES key with RSA-OAEP-SHA256 under a machine-level CNG key, stores the
 * ciphertext, wrapped key and IV as Base64 under three database keys, then empties the file.
 * GetValue reverses this on Windows when ciphertext is stored; otherwise it reads the plain file.
 * It then walks the JSON by a colon-separated path.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;

namespace LensControlService.Database;

public class ProtectedStorage : IProtectedStorage
{
    /// <summary>
    /// Both the transfer and the plain-text fallback in DecryptOrReadSecrets use this one file.
    /// </summary>
    private static readonly string secretsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "secrets.json");
    /// <summary>
    /// GetOrCreateCngKey and DecryptSecrets must use this same name and provider, or the wrapped
    /// AES key cannot be unwrapped.
    /// </summary>
    private static readonly string keyName = "NorneLix";
    /// <summary>
    /// Compared with IOException.HResult to tell a file held by another process apart from other
    /// I/O errors.
    /// </summary>
    private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
    
    private readonly IKeyValueDatabase database;
    private readonly ILogger<ProtectedStorage> logger;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Picks the software key storage provider instead of the platform crypto provider, both when
    /// the key is created and when it is opened.
    /// </summary>
    private readonly bool useMicrosoftSoftwareKeyStorageProvider;

    public ProtectedStorage(IKeyValueDatabase database, ILogger<ProtectedStorage> logger, IFileSystem fileSystem, bool useMicrosoftSoftwareKeyStorageProvider = false)
    {
        this.database = database;
        this.logger = logger;
        this.fileSystem = fileSystem;
        this.useMicrosoftSoftwareKeyStorageProvider = useMicrosoftSoftwareKeyStorageProvider;
    }
    
    /// <summary>
    /// Loops until an attempt finishes, skips, or fails with anything other than a sharing
    /// violation. Only HandleIOExceptionAsync can set retry back to true.
    /// </summary>
    public async Task TransferSecretsAsync(CancellationToken cancellationToken)
    {
        bool retry;
        do
        {
            try
            {
                retry = false;
                // The stream is disposed at the end of each attempt, so a retry reopens the file.
                await using var fs = fileSystem.OpenFile(secretsPath);
                // A file emptied by an earlier transfer lands here too, so repeated calls do
                // nothing.
                if (fileSystem.IsFileEmpty(fs))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                        logger.LogDebug("File {SecretsPath} empty, skipping transfer", secretsPath);
                    break;
                }
                
                // The file is left untouched off Windows, and GetValue keeps reading it in plain.
                if (!OperatingSystem.IsWindows())
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                        logger.LogDebug("CNG key storage provider is not supported on this OS");
                    break;
                }

                var plainData = await ReadFileDataAsync(fs, cancellationToken);
                using var aes = GenerateAes();
                var protectedData = EncryptData(plainData, aes);
                // The AES key is wrapped and saved before the data, and the plain file is emptied
                // last, so a failure on the way leaves the plain file as the source for GetValue and
                // for a later transfer.
                using var key = GetOrCreateCngKey(useMicrosoftSoftwareKeyStorageProvider);
                await SaveEncryptedAesKeyToDatabaseAsync(database, aes.Key, key, cancellationToken);
                await SaveEncryptedDataToDatabaseAsync(database, logger, protectedData, aes.IV, cancellationToken);

                await ClearFileContentsAsync(fs);
            }
            catch (IOException ex)
            {
                retry = await HandleIOExceptionAsync(ex, logger, cancellationToken);
            }
        } while (retry);
    }

    /// <summary>
    /// Returns an empty string when there is no secret text or the path is not found. For a JSON
    /// string value it gives the text itself.
    /// </summary>
    public string GetValue(string key)
    {
        var plainString = DecryptOrReadSecrets();
        if (string.IsNullOrEmpty(plainString))
            return string.Empty;
        
        return ExtractValueFromJson(plainString, key);
    }

    private static async Task<byte[]> ReadFileDataAsync(Stream fs, CancellationToken cancellationToken)
    {
        // The buffer is sized from the stream length, and the whole file is read in one call.
        var plainData = new byte[fs.Length];
        await fs.ReadAsync(plainData.AsMemory(0, (int)fs.Length), cancellationToken);
        return plainData;
    }

    private static async Task SaveEncryptedDataToDatabaseAsync(IKeyValueDatabase database, ILogger logger, byte[] protectedData, byte[] iv, CancellationToken cancellationToken)
    {
        // The ciphertext and IV are stored as Base64 text, and DecryptSecrets decodes them with
        // Convert.FromBase64String.
        var dbData = Convert.ToBase64String(protectedData);
        
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Transferring secrets from {SecretsPath}", secretsPath);
        await database.SaveAsync("GraphQlSecrets", dbData, cancellationToken);
        await database.SaveAsync("file.iv", Convert.ToBase64String(iv), cancellationToken);
    }

    private static async Task ClearFileContentsAsync(Stream fs)
    {
        // Truncates through the still-open stream rather than deleting, so the file stays and
        // reads as empty afterwards.
        fs.Seek(0, SeekOrigin.Begin);
        fs.SetLength(0);
        await fs.FlushAsync();
    }

    private static async Task SaveEncryptedAesKeyToDatabaseAsync(IKeyValueDatabase database, byte[] aesKey, CngKey key, CancellationToken cancellationToken)
    {
        // The padding must match the OaepSHA256 used in DecryptSecrets. Encryption needs only the
        // public half of the key.
        using var rsa = new RSACng(key);
        var encryptedAesKey = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
        var dbKeyData = Convert.ToBase64String(encryptedAesKey);
        await database.SaveAsync("TPM", dbKeyData, cancellationToken);
    }

    /// <summary>
    /// Waits 500 ms and returns true only for a sharing violation. Any other IOException gives
    /// false, which ends the loop without rethrowing or logging. A cancelled token throws from
    /// Task.Delay and ends the transfer.
    /// </summary>
    private static async Task<bool> HandleIOExceptionAsync(IOException ex, ILogger logger, CancellationToken cancellationToken)
    {
        if (ex.HResult == ERROR_SHARING_VIOLATION)
        {
            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("File {SecretsPath} is used by other process", secretsPath);
            await Task.Delay(500, cancellationToken);
            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("Retrying secret transfer");
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// A new key and IV are made for every transfer. The CBC and PKCS7 settings must match
    /// DecryptData.
    /// </summary>
    private static Aes GenerateAes()
    {
        var aes = Aes.Create();
        aes.GenerateKey();
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    private static byte[] EncryptData(byte[] plainData, Aes aes)
    {
        using var encryptor = aes.CreateEncryptor();
        // PKCS7 always adds padding up to the next 16-byte block. For example, 100 bytes become
        // 112, and 96 bytes also become 112.
        return encryptor.TransformFinalBlock(plainData, 0, plainData.Length);
    }

    /// <summary>
    /// All three entries are read first. If stored ciphertext fails to decrypt, the result is empty
    /// and there is no fallback to the file.
    /// </summary>
    private string DecryptOrReadSecrets()
    {
        var protectedData = database.Read("GraphQlSecrets");
        var aesKeyData = database.Read("TPM");
        var iv = database.Read("file.iv");
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(protectedData))
            return DecryptSecrets(protectedData, aesKeyData, iv);
        return fileSystem.ReadAllText(secretsPath);
    }

    private string DecryptSecrets(string protectedDataBase64, string encryptedAesKeyDataBase64, string ivDataBase64)
    {
        // A partial transfer can leave some entries blank. This is logged and yields an empty
        // string.
        if (string.IsNullOrWhiteSpace(protectedDataBase64) || 
            string.IsNullOrWhiteSpace(encryptedAesKeyDataBase64) || 
            string.IsNullOrWhiteSpace(ivDataBase64))
        {
            logger.LogError("One or more required Base64 strings are null or empty");
            return string.Empty;
        }

        try
        {
            // Mirrors the provider choice in GetOrCreateCngKey, and the MachineKey scope matches
            // the creation options.
            var provider = useMicrosoftSoftwareKeyStorageProvider
                ? CngProvider.MicrosoftSoftwareKeyStorageProvider
                : CngProvider.MicrosoftPlatformCryptoProvider;
            using var key = CngKey.Open(keyName, provider, CngKeyOpenOptions.MachineKey);
            
            var protectedData = Convert.FromBase64String(protectedDataBase64);
            var encryptedAesKey = Convert.FromBase64String(encryptedAesKeyDataBase64);
            var iv = Convert.FromBase64String(ivDataBase64);
            
            using var rsa = new RSACng(key);
            // Unwrapping needs the private key held by the provider. A missing key or wrong data
            // throws and is handled below.
            var aesKey = rsa.Decrypt(encryptedAesKey, RSAEncryptionPadding.OaepSHA256);
            
            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("Decrypted AES key");
            
            return DecryptData(protectedData, aesKey, iv);
        }
        catch (FormatException ex)
        {
            // Checked before the general handler, so bad Base64 gets its own message. Any other
            // failure, including one inside DecryptData, is logged as an AES key failure.
            logger.LogError(ex, "Invalid Base64 string provided for decryption");
            return string.Empty;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to decrypt AES key");
            return string.Empty;
        }
    }

    private static string DecryptData(byte[] protectedData, byte[] aesKey, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = aesKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        var decryptedData = decryptor.TransformFinalBlock(protectedData, 0, protectedData.Length);
        // Turns the decrypted bytes back into the file's text, read as UTF-8.
        var plainString = global::System.Text.Encoding.UTF8.GetString(decryptedData);
        return plainString;
    }

    /// <summary>
    /// Walks nested objects one segment at a time. With {"Api":{"Token":"x"}} and key "Api:Token",
    /// it visits Api, then Token, and returns x. An object node comes back as JSON text.
    /// </summary>
    private static string ExtractValueFromJson(string plainString, string key)
    {
        // Invalid JSON makes Parse throw, and nothing here catches it. The literal null parses to
        // null and gives an empty string.
        var data = JsonNode.Parse(plainString);
        if (data == null)
            return string.Empty;

        var keyParts = key.Split(':');

        foreach (var keyPart in keyParts)
        {
            var valueNode = data[keyPart];
            if (valueNode == null)
                return string.Empty;
            data = valueNode;
        }

        return data.ToString();
    }
    
    /// <summary>
    /// Reuses the machine-wide key by name when it exists, so every transfer wraps its AES key
    /// under the same RSA key.
    /// </summary>
    private static CngKey GetOrCreateCngKey(bool useMicrosoftSoftwareKeyStorageProvider = false)
    {
        var provider = useMicrosoftSoftwareKeyStorageProvider
            ? CngProvider.MicrosoftSoftwareKeyStorageProvider
            : CngProvider.MicrosoftPlatformCryptoProvider;
        if (CngKey.Exists(keyName, provider, CngKeyOpenOptions.MachineKey))
            return CngKey.Open(keyName, provider, CngKeyOpenOptions.MachineKey);

        // The key is machine-scoped and cannot be exported. Its private half is limited to
        // decryption, which is all that DecryptSecrets needs.
        var key = new CngKeyCreationParameters
        {
            Provider = provider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption
        };
        return CngKey.Create(CngAlgorithm.Rsa, keyName, key);
    }
}
