/*
 * Carries the file path, device id, id and certificate type for a certificate install. Each
 * defaults to an empty string.
 */
namespace LensControlService.Devices.Device.Certificates;

public class InstallDeviceCertificateData
{
    public string FilePath { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    public string Id { get; set; } = string.Empty;

    public string CertType { get; set; } = string.Empty;
}
