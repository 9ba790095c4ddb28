/*
 * Builds a device id string from vendor id, product id, connection type and serial number, with a
 * format chosen per connection. Network ids use a fixed prefix with the serial. USB and Bluetooth
 * ids use a vendor prefix, the hex product id and the serial, and earbuds with a charge case
 * serial use that case serial instead. An empty string means no id could be built. That happens
 * for a zero vendor or product id, a Bluetooth device without a serial, or a USB device without a
 * serial that the serialless rules do not allow.
 */
using LensControlService.Interfaces.Dfu;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary>
/// Device id generator.
/// </summary>
internal class IdGenerator
{
    /// <summary>
    /// Used in place of a null or whitespace serial number in network ids and in ids made by
    /// BuildId.
    /// </summary>
    private const string Serialless = "SERIALLESS";

    /// <summary>
    /// Generates device id.
    /// </summary>
    /// <param name="deviceInfo">Device info.</param>
    /// <param name="chargeCaseSerial">Charge case serial number.</param>
    /// <returns>Device id.</returns>
    public static string Generate(DeviceInfo deviceInfo, string? chargeCaseSerial = null)
    {
        if (deviceInfo.Vid == 0 || deviceInfo.Pid == 0)
        {
            return string.Empty;
        }

        if (deviceInfo.ConnectionType == DeviceConnection.Network)
        {
            return GenerateForNetworkDevice(deviceInfo.SerialNumber);
        }

        if (deviceInfo.ConnectionType == DeviceConnection.Usb)
        {
            // The earbuds branch replaces the serial with EARBUDS_ plus the charge case serial, so
            // case serial C1 gives the serial part EARBUDS_C1.
            if (deviceInfo.DeviceType == DeviceType.Earbuds &&
                !string.IsNullOrWhiteSpace(chargeCaseSerial))
            {
                return GenerateForDongleEarbuds(deviceInfo.Vid, deviceInfo.Pid, chargeCaseSerial);
            }

            return GenerateForUsbDevice(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber, deviceInfo.FirmwareVersion);
        }

        if (deviceInfo.ConnectionType == DeviceConnection.Bluetooth)
        {
            if (deviceInfo.DeviceType == DeviceType.Earbuds &&
                !string.IsNullOrWhiteSpace(chargeCaseSerial))
            {
                return GenerateForEarbuds(deviceInfo.Vid, deviceInfo.Pid, chargeCaseSerial);
            }

            return GenerateForBluetoothDevice(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber);
        }

        // Other connection types skip any serial check, so a missing serial gives an id ending in
        // SERIALLESS.
        return BuildId(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber);
    }

    private static string GenerateForEarbuds(int vid, int pid, string chargeCaseSerial) =>
        GenerateForBluetoothDevice(vid, pid, "EARBUDS_" + chargeCaseSerial);

    private static string GenerateForDongleEarbuds(int vid, int pid, string chargeCaseSerial) =>
        GenerateForUsbDevice(vid, pid, "EARBUDS_" + chargeCaseSerial);

    private static string GenerateForUsbDevice(int vid, int pid, string? serialNumber = null, string? firmwareVersion = null)
    {
        // Without a serial, an id is built only for pids and firmware versions allowed by
        // SeriallessDeviceHelper, and it then ends in SERIALLESS.
        if (string.IsNullOrWhiteSpace(serialNumber) &&
            !SeriallessDeviceHelper.ShouldGenerateDeviceId(pid, firmwareVersion))
        {
            return string.Empty;
        }

        var vendorString = vid switch
        {
            0x047F => "PLT",
            0x095D => "POLY",
            0x413C => "DELL",
            0x03F0 => "IXVEVO",
            _ => $"0X{vid:x4}",
        };

        return BuildId(vendorString, pid, serialNumber);
    }

    private static string GenerateForBluetoothDevice(int vid, int pid, string? serialNumber = null)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return string.Empty;
        }

        var vendorString = vid switch
        {
            0x0055 => "PLT",
            0x047F => "PLT",
            0x059E => "POLY",
            0x041E => "DELL",
            0x0065 => "IXVEVO",
            0x03F0 => "IXVEVO",
            _ => $"0X{vid:x4}",
        };

        return BuildId(vendorString, pid, serialNumber);
    }

    private static string CheckAndReturnSerialNumber(string? serialNumber) =>
        string.IsNullOrWhiteSpace(serialNumber) ? Serialless : serialNumber;

    private static string GenerateForNetworkDevice(string? serialNumber)
    {
        var serialNumberToUse = CheckAndReturnSerialNumber(serialNumber);
        return $"HP_NTW_{serialNumberToUse}";
    }

    private static string BuildId(int vid, int pid, string? serialNumber = null)
    {
        var vendorString = $"0X{vid:x4}".ToUpper();
        return BuildId(vendorString, pid, serialNumber);
    }

    private static string BuildId(string vendorString, int pid, string? serialNumber = null)
    {
        // A pid listed in DfuModePids.Cameras is reduced by one before formatting.
        var startingMultiModePid = DfuModePids.Cameras.Contains(pid) ?
                                         pid - 1 :
                                         pid;

        var pidString = $"0X{startingMultiModePid:x4}";

        // Worked example: prefix 0X1234, pid 0x00ab and serial abc give 0X1234_0X00AB_abc. Only
        // the prefix and pid are uppercased; the serial is kept as given.
        return $"{vendorString.ToUpper()}_{pidString.ToUpper()}_{CheckAndReturnSerialNumber(serialNumber)}";
    }
}
