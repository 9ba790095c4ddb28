namespace LensControlService.Utilities;

/// <summary>
/// Kind of a certificate installed on or deleted from a device.
/// </summary>
public enum CertType
{
    ProvisionCert,
    ProvisionCACert,
    WifiCert,
    WifiCACert
}
