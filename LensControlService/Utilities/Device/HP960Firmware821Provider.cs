using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// This class contains methods to provide firmware information for IXVEVO 960 cameras with firmware version 821.
    /// </summary>
    public static class HP960Firmware821Provider
    {
        // IXVEVO 960 camera with firmware 821
        private const string Hp960Pid = "760";
        private const string FirmwareVersion821 = "821";

        /// <summary>
        /// Checks if the device data corresponds to an IXVEVO 960 camera with firmware version 821.
        /// </summary>
        /// <param name="deviceData">The device data to check.</param>
        /// <returns>True if the device is an IXVEVO 960 camera with firmware version 821, otherwise false.</returns>
        public static bool IsHp960CameraWithFirmware821(DeviceData deviceData)
        {
            // This Pid is "760", with no trailing letter, and both values must match exactly.
            return deviceData.Pid == Hp960Pid && deviceData.FirmwareVersion == FirmwareVersion821;
        }

        /// <summary>
        /// Manipulates the firmware information for IXVEVO 960 cameras with firmware version 821.
        /// </summary>
        /// <param name="firmwareInfo">The original firmware information.</param>
        /// <returns>The manipulated firmware information.</returns>
        public static SteppedFirmwareInfo GetFirmwareInfoForHp960CameraWithFirmware821(SteppedFirmwareInfo firmwareInfo)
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
