using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// This class contains methods to provide firmware information for IXVEVO 620 cameras with firmware version 821.
    /// </summary>
    public static class HP620Firmware821Provider
    {
        // IXVEVO 620 camera with firmware 821
        private const string Hp620Pid = "714a";
        private const string FirmwareVersion821 = "821";

        /// <summary>
        /// Checks if the device data corresponds to an IXVEVO 620 camera with firmware version 821.
        /// </summary>
        /// <param name="deviceData">The device data to check.</param>
        /// <returns>True if the device is an IXVEVO 620 camera with firmware version 821, otherwise false.</returns>
        public static bool IsHp620CameraWithFirmware821(DeviceData deviceData)
        {
            // Both Pid and FirmwareVersion are compared as exact, case-sensitive strings, so
            // "714A" would not match.
            return deviceData.Pid == Hp620Pid && deviceData.FirmwareVersion == FirmwareVersion821;
        }

        /// <summary>
        /// Manipulates the firmware information for IXVEVO 620 cameras with firmware version 821.
        /// </summary>
        /// <param name="firmwareInfo">The original firmware information.</param>
        /// <returns>The manipulated firmware information.</returns>
        public static SteppedFirmwareInfo GetFirmwareInfoForHp620CameraWithFirmware821(SteppedFirmwareInfo firmwareInfo)
        {
            return new SteppedFirmwareInfo()
            {
                Id = firmwareInfo.Id,
                ReleaseNotes = firmwareInfo.ReleaseNotes,
                Url = firmwareInfo.Url,
                Version = FirmwareVersion821
            };
        }
    }
}
