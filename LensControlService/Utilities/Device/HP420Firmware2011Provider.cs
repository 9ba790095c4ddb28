using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// This class contains methods to provide firmware information for IXVEVO 420 cameras with firmware version 2011.
    /// </summary>
    public static class HP420Firmware2011Provider
    {
        // IXVEVO 420 camera with firmware 2011
        private const string Hp420Pid = "794a";
        private const string FirmwareVersion2011 = "2011";

        /// <summary>
        /// Checks if the device data corresponds to an IXVEVO 420 camera with firmware version 2011.
        /// </summary>
        /// <param name="deviceData">The device data to check.</param>
        /// <returns>True if the device is an IXVEVO 420 camera with firmware version 2011, otherwise false.</returns>
        public static bool IsHp420CameraWithFirmware2011(DeviceData deviceData)
        {
            // Both Pid and FirmwareVersion are compared as exact, case-sensitive strings, so
            // "794A" would not match.
            return deviceData.Pid == Hp420Pid && deviceData.FirmwareVersion == FirmwareVersion2011;
        }

        /// <summary>
        /// Manipulates the firmware information for IXVEVO 420 cameras with firmware version 2011.
        /// </summary>
        /// <param name="firmwareInfo">The original firmware information.</param>
        /// <returns>The manipulated firmware information.</returns>
        public static SteppedFirmwareInfo GetFirmwareInfoForHp420CameraWithFirmware2011(SteppedFirmwareInfo firmwareInfo)
        {
            return new SteppedFirmwareInfo()
            {
                Id = firmwareInfo.Id,
                ReleaseNotes = firmwareInfo.ReleaseNotes,
                Url = firmwareInfo.Url,
                Version = FirmwareVersion2011
            };
        }
    }
}
