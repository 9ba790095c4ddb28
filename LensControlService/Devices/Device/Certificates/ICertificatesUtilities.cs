/*
 * Declares the certificate file operations: reading content as text or bytes, writing a CSR, and
 * checking extensions and an encrypted file's password.
 */
namespace LensControlService.Devices.Device.Certificates;

public interface ICertificatesUtilities
{
    string ReadCertificateContent(string path);
    byte[] ReadCertificateContentAsBytes(string path);
    void WriteCSR(string csrBody, string filePath);
    bool IsEncryptedCertFileExtensionCorrect(string path);
    bool IsBase64CertFileExtensionsCorrect(string path);
    bool IsEncryptedCertPasswordCorrect(string path, string password);
}
