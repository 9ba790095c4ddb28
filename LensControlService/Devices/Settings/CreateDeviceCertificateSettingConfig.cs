/*
 * Generates a certificate signing request on a device and saves it to a local file. SetAsync reads
 * the output path from the FilePath entry of the compound value and treats every other entry as a
 * CSR parameter. The parameters are written to CSR Info Provision, then CSR File Provision is
 * polled until its text differs from the value read before the write. The result goes to the file
 * through ICertificatesUtilities, and with no parameters the current CSR is saved unchanged.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    internal class CreateDeviceCertificateSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// Task.Delay takes milliseconds, and retryTime is doubled before each wait. The waits are
        /// therefore 30, 60, 120 and then 240 ms, capped by fileWaitDelayMax, for 1890 ms over the
        /// ten attempts.
        /// </summary>
        private static readonly int fileWaitDelayInitial = 15;
        private static readonly int fileWaitDelayMax = 240;
        private static readonly int csrFileRetriesMax = 10;

        private const string CSRInfoProvision = "CSR Info Provision";
        private const string CSRFileProvision = "CSR File Provision";

        private readonly IDeviceOperations deviceOperations;
        private readonly ICertificatesUtilities certificatesUtilities;

        internal CreateDeviceCertificateSettingConfig(
            string settingName, 
            IDeviceOperations deviceOperations,
            ICertificatesUtilities certificatesUtilities
            ) : base(settingName)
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
            // Validation runs before any device call, so a null or empty compound throws
            // ArgumentException without touching the device.
            ValidateSetData(data);

            var filePath = GetFilePath(data);
            // This is a lazy filter over the compound, evaluated again each time it is enumerated
            // later.
            var csrParams = GetCSRParams(data);

            var newCSR = await SetAndWaitForNewCSRAsync(csrParams, device, cancellationToken);

            certificatesUtilities.WriteCSR(newCSR, filePath);

            return true;
        }

        /**
         * Writes the CSR params to the device, then polls
         * for the new CSR up to csrFileRetriesMax times, returning it if new
         * 
         * If no CSR params are supplied this will simply return the
         * current CSR.
         * 
         * This polling is expected as the CSR generation on the device can
         * take some time.
         */
        private async Task<string> SetAndWaitForNewCSRAsync(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // The CSR read before the write is the baseline; a later non-blank value that differs
            // from it counts as the new CSR. If this read fails, the baseline is empty and any
            // non-blank CSR read afterwards is accepted.
            var csrInitial = await GetCSRFile(device, cancellationToken);
            if (!csrParams.Any())
            {
                return csrInitial;
            }

            await SetCSRInfoProvision(csrParams, device, cancellationToken);

            var retryTime = fileWaitDelayInitial;
            for (int retryCount = 0; retryCount < csrFileRetriesMax; retryCount++)
            {
                //wait for device to write file
                var csrCurrent = await GetCSRFile(device, cancellationToken);
                // string.Equals compares ordinally here, so any change in the text counts as a new
                // CSR.
                if (!string.IsNullOrWhiteSpace(csrCurrent) && !string.Equals(csrCurrent, csrInitial))
                {
                    return csrCurrent;
                }

                retryTime = Math.Min(retryTime * 2, fileWaitDelayMax);

                //This method does not need to know if the calling SetAsync is in fire and forget mode.
                //Ultimately if the caller stops listening to us, this task with CancellationToken will also stop.
                await Task.Delay(retryTime, cancellationToken);
            }

            // Reached after the tenth failed read and its wait; the exception propagates out of
            // SetAsync, so no file is written.
            throw new Exception($"Failed to get new CSR after {csrFileRetriesMax} attempts.");
        }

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
        }

        private static string GetFilePath(DeviceSettingRequestData data)
        {
            var filePath = data.SettingValueCompound.FirstOrDefault(s => s.Name == "FilePath");
            if (string.IsNullOrEmpty(filePath?.ValueString))
            {
                throw new ArgumentException("Output file path is required for creating or download CSRs");
            }
            return filePath.ValueString;
        }

        private static IEnumerable<BusListSettingsValueCompound> GetCSRParams(DeviceSettingRequestData data)
        {
            return data.SettingValueCompound.Where(s => s.Name != "FilePath");
        }

        /// <summary>
        /// A failed read or a null setting yields an empty string, which the polling loop treats as
        /// not ready. Since catch (Exception) also catches cancellation during the read,
        /// cancellation is observed at the next Task.Delay.
        /// </summary>
        private static async Task<string> GetCSRFile(IAttachedDevice device, CancellationToken cancellationToken)
        {
            try
            {
                var csrSetting = await device.GetSettingAsync(CSRFileProvision, cancellationToken);
                return csrSetting?.ValueString ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends all parameters as one compound value with AutoMode off and SkipVerification on.
        /// Whether a new CSR appeared is judged by the polling in SetAndWaitForNewCSRAsync, not by
        /// this call.
        /// </summary>
        private async Task SetCSRInfoProvision(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device, CancellationToken cancellationToken)
        {
            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = CSRInfoProvision,
                SettingValueCompound = csrParams,
                AutoMode = false,
                SkipVerification = true
            }, cancellationToken);
        }
    }
}
