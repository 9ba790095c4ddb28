/*
 * Decodes a 9-byte pairing notification: bytes 0 to 5 hold the MAC address, bytes 6 and 7 the
 * device id, and byte 8 the Bluetooth type. Each method returns an empty string for a null buffer
 * or one of any other length.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace BluetoothDeviceWatcher.DeviceDetection
{
    public static class PayloadProcessor
    {
        private const int BluetoothPairingTypeIndex = 8;
        private const int MacAddressLength = 6;
        private const int DeviceIdOffset = 3;
        public const int HpPairNotificationBufferSize = 9; // AddressLengthInBytes (6) + DeviceIdLengthInBytes (2) + DevIndicator (1) = 9

        public static string MacAddressFromPayload(byte[]? data)
        {
            if (data?.Length != HpPairNotificationBufferSize) return string.Empty;

            // Reversing puts original byte 5 at index 3, so six bytes from there cover bytes 5
            // down to 0. Example: 0x11 0x22 0x33 0x44 0x55 0x66 yield 66:55:44:33:22:11.
            var notificationAsString = BitConverter.ToString(data.Reverse().ToArray(), DeviceIdOffset, MacAddressLength);

            try
            {
                PhysicalAddress.Parse(notificationAsString);
            }
            catch (FormatException)
            {
                return string.Empty;
            }

            return notificationAsString.Replace('-', ':').ToLower();
        }

        public static string DeviceIdFromPayload(byte[]? data)
        {
            if (data?.Length != HpPairNotificationBufferSize) return string.Empty;

            // Reads bytes 6 and 7 in the machine's byte order; on little-endian, 0x34 then 0x12
            // give 0x1234, returned as "4660".
            return BitConverter.ToUInt16(data, MacAddressLength).ToString();
        }

        public static string DeviceBluetoothTypeFromPayload(byte[]? data)
        {
            if (data?.Length != HpPairNotificationBufferSize) return string.Empty;

            int pairType = data[BluetoothPairingTypeIndex];

            return pairType.ToString();
        }
    }
}
