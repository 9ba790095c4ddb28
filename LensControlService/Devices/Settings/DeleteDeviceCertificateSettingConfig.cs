/*
 * Deletes one certificate from a device. The request's SettingValue names a CertType, which is
 * mapped to a device identifier and written to the CA Delete CA Type setting, while reads return
 * only the setting name.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    internal class DeleteDeviceCertificateSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        /// <summary>
        /// These identifiers are sent as the value of CA Delete CA Type, one for each CertType
        /// handled in SetAsync.
        /// </summary>
        private const string DeleteProvisionClientSetting = "provisionClient";
        private const string DeleteProvisionServerCASetting = "provisionServerCa";
        private const string DeleteWifiCaCertSetting = "wifiCaCert";
        private const string DeleteWifiClientCertSetting = "wifiClientCert";

        internal DeleteDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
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
            if (data.SettingValue is null)
            {
                throw new ArgumentNullException("Setting value is empty");
            }

            // Enum.TryParse is case-sensitive and also accepts numeric text, so a number matching
            // no named member parses here and then throws in the default case below.
            if (!Enum.TryParse<CertType>(data.SettingValue.ToString(), out CertType certType))
            {
                throw new ArgumentException($"Cannot parse certificate type {data.SettingValue}");
            }

            string settingName;
            // Example: SettingValue "WifiCACert" selects wifiCaCert, which is written to the
            // device below.
            switch (certType)
            {
                case CertType.ProvisionCert:
                    settingName = DeleteProvisionClientSetting;
                    break;
                case CertType.ProvisionCACert:
                    settingName = DeleteProvisionServerCASetting;
                    break;
                case CertType.WifiCACert:
                    settingName = DeleteWifiCaCertSetting;
                    break;
                case CertType.WifiCert:
                    settingName = DeleteWifiClientCertSetting;
                    break;
                default:
                    throw new ArgumentException("Unknown type of certificate");
            }

            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = "CA Delete CA Type",
                SettingValue = settingName
            }, cancellationToken);

            // True is returned only after the device write completes, and any exception from that
            // write propagates to the caller.
            return true;
        }
    }
}
