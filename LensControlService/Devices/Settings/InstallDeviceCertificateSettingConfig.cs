/*
 * Installs a certificate file from a local path onto a device. The compound value carries at most
 * two entries: a binary entry whose Name is the CertType and whose Value is the file path, and an
 * optional string entry holding a password. ParseAndValidateRequest turns these into a
 * CertInstallSetting and checks how type, file extension and password fit together. With a
 * password, the file bytes and password are sent together; otherwise the file's text is written,
 * with a retry under the fallback name if the first write throws. Reads return only the setting
 * name.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using System.Diagnostics.CodeAnalysis;
using static LensControlService.Devices.Settings.InstallDeviceCertificateSettingConfig;

namespace LensControlService.Devices.Settings
{
    internal class InstallDeviceCertificateSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        private readonly ICertificatesUtilities certificatesUtilities;

        /// <summary>
        /// These entry types locate the path and password entries in a request and also tag the two
        /// entries sent for a password-protected certificate.
        /// </summary>
        private const string BinarySettingType = "binary";
        private const string StringSettingType = "string";

        internal InstallDeviceCertificateSettingConfig(
            string settingName,
            IDeviceOperations deviceOperations,
            ICertificatesUtilities certificatesUtilities) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            this.certificatesUtilities = certificatesUtilities;
        }

        /// <summary>
        /// Return a setting name without any additional processing
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            return await Task.FromResult(new Setting { Name = SettingName });
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            await HandleInstallCert(data, device, cancellationToken);
            return true;
        }

        private CertInstallSetting ParseAndValidateRequest(DeviceSettingRequestData data)
        {
            ValidateSetData(data);

            // Only the first binary and first string entries are used. A missing entry becomes an
            // empty compound whose null Value later turns into an empty string, so a request
            // without a password entry gets an empty CertPassword.
            var certPathSetting = data.SettingValueCompound.FirstOrDefault(s => s.Type == BinarySettingType, new BusListSettingsValueCompound());
            var certPasswordSetting = data.SettingValueCompound.FirstOrDefault(s => s.Type == StringSettingType, new BusListSettingsValueCompound());

            var certType = GetSettingCertType(certPathSetting);
            var installSetting = new CertInstallSetting
            {
                SettingCertType = certType,
                CertPath = GetCertPathValue(certPathSetting),
                CertPassword = GetPasswordValue(certPasswordSetting, certType),
                AutoMode = data.AutoMode
            };

            ValidateParsedInstallSetting(installSetting);
            return installSetting;
        }

        /// <summary>
        /// Runs before parsing, so later steps can assume one or two entries, including a binary
        /// entry with a non-null Value and a binary entry with a non-null Name.
        /// </summary>
        private static void ValidateSetData(DeviceSettingRequestData data)
        {
            if (data is null)
            {
                throw new ArgumentException("Setting data cannot be null");
            }
            if (data.SettingValueCompound == null)
            {
                throw new ArgumentException("Setting compound data cannot be null");
            }
            if (!data.SettingValueCompound.Any())
            {
                throw new ArgumentException("Setting compound data cannot be empty");
            }
            // An entry of any other type is ignored during parsing but still counts toward this
            // limit of two.
            if (data.SettingValueCompound?.Count() > 2)
            {
                throw new ArgumentException($"Too many compound values supplied (expected <= 2, got {data.SettingValueCompound?.Count()})");
            }
            if (!data.SettingValueCompound.Any(s => s.Type == BinarySettingType && (s.Value is not null)))
            {
                throw new ArgumentException("Certificate file path value cannot be null");
            }
            if (!data.SettingValueCompound.Any(s => s.Type == BinarySettingType && (s.Name is not null)))
            {
                throw new ArgumentException("Certificate file type value cannot be null");
            }
        }

        /// <summary>
        /// Uses IsEncryptedCertFileExtensionCorrect as the test for an encrypted file. Example: a
        /// WifiCACert with an encrypted extension is rejected with or without a password; a
        /// ProvisionCert with an encrypted extension needs a password; any other extension must
        /// have none. A whitespace-only password counts as none.
        /// </summary>
        private void ValidateParsedInstallSetting(CertInstallSetting installSetting)
        {
            var isCaCert = installSetting.SettingCertType.Equals(CertType.WifiCACert) || installSetting.SettingCertType.Equals(CertType.ProvisionCACert);
            var hasEncryptedCertExtension = certificatesUtilities.IsEncryptedCertFileExtensionCorrect(installSetting.CertPath);

            if (!installSetting.HasPath())
            {
                throw new ArgumentException("Path for certificate file cannot be empty");
            }

            if (isCaCert && hasEncryptedCertExtension)
            {
                throw new ArgumentException("Password not accepted in compound values for CA certificate");
            }
            if (hasEncryptedCertExtension && !installSetting.HasPassword())
            {
                throw new ArgumentException("Password expected, but no password found");
            }
            if (!hasEncryptedCertExtension && installSetting.HasPassword())
            {
                throw new ArgumentException("Password accepted only for pfx/p12 certificates");
            }
        }

        /// <summary>
        /// A missing path becomes an empty string, which ValidateParsedInstallSetting then rejects
        /// through HasPath.
        /// </summary>
        private static string GetCertPathValue(BusListSettingsValueCompound certPathSetting)
        {
            return (certPathSetting.Value)?.ToString() ?? "";
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here and also accepts numeric text; a number matching no
        /// member passes this step and fails later when SettingName is called.
        /// </summary>
        private static CertType GetSettingCertType(BusListSettingsValueCompound certPathSetting)
        {
            if (!Enum.TryParse<CertType>(certPathSetting.Name, out var certType))
            {
                throw new ArgumentException("Could not parse certificate type");
            }
            return certType;
        }

        /// <summary>
        /// An absent value becomes an empty string, which HasPassword treats as no password.
        /// </summary>
        private static string GetPasswordValue(BusListSettingsValueCompound certPasswordSetting, CertType certType)
        {
            return (certPasswordSetting.Value)?.ToString() ?? "";
        }

        private async Task HandleInstallCert(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
           var installSetting = ParseAndValidateRequest(data);
            ValidateParsedInstallSetting(installSetting);
            // The branch depends only on the password. Validation allows a password only with an
            // encrypted extension, and rejects CA types with that extension, so CA certificates
            // never reach the PFX path.
            if (installSetting.HasPassword())
            {
                await HandleInstallPFXCert(
                    installSetting, device, cancellationToken
                );
            }
            else
            {
                await HandleInstallCSRCert(
                    installSetting, device, cancellationToken
                );
            }
        }

        private async Task HandleInstallCSRCert(CertInstallSetting installSetting, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // The file must also pass IsBase64CertFileExtensionsCorrect, although validation
            // allowed any non-encrypted extension.
            if (!certificatesUtilities.IsBase64CertFileExtensionsCorrect(installSetting.CertPath))
            {
                throw new ArgumentException("Unsupported certificate file extension: {}", installSetting.CertPath);
            }

            // The content is read once and reused for the fallback write.
            var certificateContent = certificatesUtilities.ReadCertificateContent(installSetting.CertPath);

            // Some ADS don't have support for the newer 'Certificate' setting. We retry with the old
            // name as a fallback on failure.
            try {
                await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
                {
                    DeviceType = device.DeviceType,
                    Path = device.PrimaryConnectionBusDeviceId,
                    SettingName = installSetting.SettingName(false),
                    SettingValue = certificateContent,
                    AutoMode = installSetting.AutoMode
                }, cancellationToken);
            }
            catch (Exception) {
                // Any exception from the first write leads here, and a failure of this second
                // write propagates. ProvisionCert and ProvisionCACert switch to Provision Pem and
                // Provision Server CA. For the WiFi types SettingName returns the same name either
                // way, so the same write is repeated.
                var settingName = installSetting.SettingName(true);

                await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
                {
                    DeviceType = device.DeviceType,
                    Path = device.PrimaryConnectionBusDeviceId,
                    SettingName = settingName,
                    SettingValue = certificateContent,
                    AutoMode = installSetting.AutoMode
                }, cancellationToken);
            }
        }

        private async Task HandleInstallPFXCert(CertInstallSetting installSetting, IAttachedDevice device, CancellationToken cancellationToken)
        {
            if (!certificatesUtilities.IsEncryptedCertFileExtensionCorrect(installSetting.CertPath))
            {
                throw new ArgumentException("Unsupported certificate file extension: {}", installSetting.CertPath);
            }
            // Extension and password are checked against the local file before anything is sent,
            // so a wrong password fails here and not on the device.
            if (!certificatesUtilities.IsEncryptedCertPasswordCorrect(installSetting.CertPath, installSetting.CertPassword))
            {
                throw new ArgumentException("PFX Password incorrect");
            }

            var certificateContent = certificatesUtilities.ReadCertificateContentAsBytes(installSetting.CertPath);
            var settingName = installSetting.SettingName(false);
            
            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = settingName,
                SettingValueCompound = new List<BusListSettingsValueCompound>
                {
                    new BusListSettingsValueCompound
                    {
                        // Both entries are named after the target setting, for example Provision
                        // Client Cert Value and Provision Client Cert Password for a
                        // ProvisionCert. The bytes are sent as a list under the binary type, and
                        // this path has no fallback name.
                        Name = settingName + " Value",
                        Value = certificateContent.ToList(),
                        Type = BinarySettingType
                    },
                    new BusListSettingsValueCompound
                    {
                        Name = settingName + " Password",
                        Value = installSetting.CertPassword,
                        Type = StringSettingType
                    }
                },
                AutoMode = installSetting.AutoMode
            }, cancellationToken);
        }

        /// <summary>
        /// Holds the parsed request; the password chooses both the install path in
        /// HandleInstallCert and the name table used in SettingName.
        /// </summary>
        private readonly struct CertInstallSetting
        {
            private const string InstallProvisionCertFromPFXSetting = "Provision Client Cert";
            private const string InstallProvisionCertFromCSRSetting = "Certificate";
            private const string InstallProvisionCertFromCSRSettingLegacy =  "Provision Pem";
            private const string InstallProvisionCASetting = "CA Cert";
            private const string InstallProvisionCASettingLegacy = "Provision Server CA";
            private const string InstallWifiCertFromPFXSetting = "WiFi Client Cert";
            private const string InstallWifiCertFromCSRSetting = "WiFi Certificate";
            private const string InstallWifiCASetting = "WiFi CA Cert";

            public string SettingName(bool legacyFallback)
            {
                // With a password, only the two client types have names; a CA type throws here,
                // though validation already rejects that pairing.
                if (!string.IsNullOrWhiteSpace(CertPassword))
                {
                    return SettingCertType switch
                    {
                        CertType.ProvisionCert => InstallProvisionCertFromPFXSetting,
                        CertType.WifiCert => InstallWifiCertFromPFXSetting,
                        _ => throw new ArgumentException("Unknown certificate type"),
                    };
                }

                // Without a password, legacyFallback changes the name only for the two provision
                // types.
                return SettingCertType switch
                {
                    // These certificates should use the new setting first and fallback
                    // to the legacy setting on failure.
                    
                    CertType.ProvisionCert => legacyFallback ? InstallProvisionCertFromCSRSettingLegacy : InstallProvisionCertFromCSRSetting,
                    CertType.ProvisionCACert => legacyFallback ? InstallProvisionCASettingLegacy : InstallProvisionCASetting,

                    CertType.WifiCert => InstallWifiCertFromCSRSetting,
                    CertType.WifiCACert => InstallWifiCASetting,
                    _ => throw new ArgumentException("Unknown certificate type"),
                };
            }

            public bool HasPassword() => !string.IsNullOrWhiteSpace(CertPassword);

            public bool HasPath() => !string.IsNullOrWhiteSpace(CertPath);

            public CertType SettingCertType { get; init; }

            public string CertPath { get; init; }

            public string CertPassword { get; init; }

            public bool AutoMode { get; init; }
        }
    }
}
