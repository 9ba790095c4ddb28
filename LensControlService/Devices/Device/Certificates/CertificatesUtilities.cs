/*
 * Wraps certificate file work on an injected file system: it writes a CSR body to a new file,
 * reads certificate text or bytes, checks a path's extension against the base64 or encrypted
 * lists, and tests a password by importing the encrypted file. The extension checks lowercase the
 * extension before looking it up. The password check reads the file through
 * ReadCertificateContentAsBytes.
 */
using System.Security.Cryptography.X509Certificates;
using LensControlService.Utilities.Wrappers;

namespace LensControlService.Devices.Device.Certificates;

public class CertificatesUtilities : ICertificatesUtilities
{
    public const string WifiPasswordCertFileExtension = ".p12";
    public const string RegularCertFileExtension = ".crt";

    /// <summary>
    /// Entries are lowercase with a leading dot, so a path like cert.PEM matches only when the file
    /// system returns its extension in that dotted form.
    /// </summary>
    public static readonly List<string> SupportedBase64Extensions = new()
                                                                    {
                                                                        ".pem",
                                                                        ".cer",
                                                                        RegularCertFileExtension,
                                                                    };

    public static readonly List<string> SupportedEncryptedExtensions = new()
                                                                        {
                                                                            WifiPasswordCertFileExtension,
                                                                            ".pfx",
                                                                        };

    private readonly IFileSystem fileSystem;

    public CertificatesUtilities(IFileSystem fileSystem)
    {
        this.fileSystem = fileSystem;
    }

    public void WriteCSR(string csrBody, string filePath)
    {
        // A null or empty body throws ArgumentException before the file system is touched. An
        // existing file also throws, so a CSR never overwrites a file.
        if (string.IsNullOrEmpty(csrBody))
        {
            throw new ArgumentException("Failed to create CSR, body is missing or empty");
        }

        if (this.fileSystem.FileExists(filePath))
        {
            throw new ArgumentException("Failed to create CSR, file already exists");
        }

        this.fileSystem.WriteAllText(filePath, csrBody);
    }

    public string ReadCertificateContent(string path)
    {
        return this.fileSystem.ReadAllText(path);
    }

    public byte[] ReadCertificateContentAsBytes(string path)
    {
        return this.fileSystem.ReadAllBytes(path);
    }

    public bool IsEncryptedCertFileExtensionCorrect(string path)
    {
        return SupportedEncryptedExtensions.Contains(this.fileSystem.GetExtension(path).ToLower());
    }

    public bool IsBase64CertFileExtensionsCorrect(string path)
    {
        return SupportedBase64Extensions.Contains(this.fileSystem.GetExtension(path).ToLower());
    }

    public bool IsEncryptedCertPasswordCorrect(string path, string password)
    {
        var certCollection = new X509Certificate2Collection();
        // Any exception during import, such as a wrong password or an unreadable file, yields
        // false. True needs at least one imported certificate.
        try
        {
            certCollection.Import(this.ReadCertificateContentAsBytes(path), password, X509KeyStorageFlags.DefaultKeySet);
            return certCollection.Count > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs after the return value is taken and disposes each imported certificate, whether
            // the import succeeded or not.
            foreach (var cert in certCollection)
            {
                cert.Dispose();
            }
        }
    }
}
