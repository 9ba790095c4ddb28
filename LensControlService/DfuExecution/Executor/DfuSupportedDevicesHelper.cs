/*
 * JSON model for the Bluetooth product ID of a supported device.
 */
using LensControlService.DfuExecution.Executor.Models;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Dfu;
using LensControlService.Utilities;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Text.Json;

namespace LensControlService.DfuExecution.Executor
{
    public sealed class DfuSupportedDevicesHelper : IDfuSupportedDevicesHelper
    {
        /// <summary>
        /// Holds one entry per JSON file that deserialized without an exception; the constructor
        /// fills it and the lookups only read it.
        /// </summary>
        private List<ExecutorSupportedDevices> dfuExecutorSupportedDevices;
        private readonly IFileSystem fileSystem;
        private readonly ILogger<DfuSupportedDevicesHelper> logger;
        private readonly string nugetRootPath;

        public DfuSupportedDevicesHelper(ILogger<DfuSupportedDevicesHelper> logger, IOptions<ConstantsOptions> constantsOptions, IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;
            dfuExecutorSupportedDevices = new List<ExecutorSupportedDevices>();
            nugetRootPath = constantsOptions.Value.NugetRootPath;
            // Only the constructor loads the lists, so files added to the folder later are not
            // seen by this instance.
            ReadSupportedDevices();
        }

        public ExecutorData? QueryDfuExecutorFileNameForDevice(DeviceData deviceData)
        {
            // Pid and Vid are parsed as hexadecimal digits, so "0A44" becomes 2628; a null or
            // unparsable value becomes -1.
            int usbPid = int.TryParse(deviceData.Pid, NumberStyles.AllowHexSpecifier, null, out int pid) ? pid : -1;
            int usbVid = int.TryParse(deviceData.Vid, NumberStyles.AllowHexSpecifier, null, out int vid) ? vid : -1;

            string? fileName = null;

            // Files are checked in list order, and the first file with any matching entry wins.
            foreach (var item in dfuExecutorSupportedDevices)
            {
                var fn = item.FileName;

                var matchPid = item.SupportedDevices.FirstOrDefault((devItem) =>
                {
                    // The USB branch is used whenever the device reports USB or has a USB path, so
                    // a device reported as Bluetooth but holding a USB path is matched by its USB
                    // IDs.
                    if (devItem.UsbId != null && (deviceData.DeviceConnectionTypeToHostPc == "USB" || !string.IsNullOrEmpty(deviceData.PathUsb)))
                    {
                        return devItem.UsbId.Pid == usbPid && devItem.UsbId.Vid == usbVid;
                    }
                    else if (devItem.BluetoothId != null &&
                             deviceData.DeviceConnectionTypeToHostPc == "Bluetooth" &&
                             string.IsNullOrEmpty(deviceData.PathUsb))
                    {
                        // The Bluetooth ID is compared with the same hex-parsed Pid, with no
                        // vendor check.
                        return devItem.BluetoothId.Pid == usbPid;
                    }
                    else
                    {
                        // Any other case falls here, and only a pipe entry on a device whose
                        // connection type is exactly "IP" can match, by LensProductId.
                        return devItem.PipeId != null &&
                               deviceData.DeviceConnectionTypeToHostPc == "IP" &&
                               devItem.PipeId.Id == deviceData.LensProductId;
                    }
                });

                if (matchPid is not null)
                {
                    fileName = fn;
                    break;
                }
            }

            // Only the file name is filled in; null means no file lists the device.
            return fileName is null ? null : new() { FileName = fileName };
        }

        private IEnumerable<ExecutorSupportedDevices> ReadSupportedDevices()
        {
            var supportedDevices = ReadSupportedDevicesFromJsonFiles();

            dfuExecutorSupportedDevices = supportedDevices;

            return supportedDevices;
        }

        public ExecutorData? QueryDfuExecutorFileNameForStuckDfuDevice(DeviceData deviceData)
        {
            int usbPid = int.TryParse(deviceData.Pid, NumberStyles.AllowHexSpecifier, null, out int pid) ? pid : -1;
            int usbVid = int.TryParse(deviceData.Vid, NumberStyles.AllowHexSpecifier, null, out int vid) ? vid : -1;
            // Only PIDs in the camera list are treated as stuck; any other PID returns null before
            // the lists are searched.
            if (!DfuModePids.Cameras.Contains(usbPid))
            {
                return null;
            }
            string? fileName = null;
            foreach (var item in dfuExecutorSupportedDevices)
            {
                var fn = item.FileName;

                // This matches a listed USB entry whose PID is one below the device's, so a listed
                // 2628 matches a device reporting "0A45" (2629). Unlike the direct lookup, it
                // needs the connection type to be exactly "USB".
                var matchPid = item.SupportedDevices.FirstOrDefault((devItem) =>
                    devItem.UsbId != null &&
                    deviceData.DeviceConnectionTypeToHostPc == "USB" &&
                    devItem.UsbId.Pid + 1 == usbPid && devItem.UsbId.Vid == usbVid
                );

                if (matchPid is not null)
                {
                    fileName = fn;
                    break;
                }
            }

            return fileName is null ? null : new() { FileName = fileName };
        }

        private List<ExecutorSupportedDevices> ReadSupportedDevicesFromJsonFiles()
        {
            List<ExecutorSupportedDevices> devices = [];

            if (fileSystem != null)
            {
                // Files are read from the eDfu folder under the configured root, by the suffix
                // .supportedDevices.json.
                var directoryPath = Path.Combine(nugetRootPath, "eDfu");

                var supportedDevicesFiles = fileSystem.GetFiles(directoryPath, "*.supportedDevices.json");
                foreach (var filePath in supportedDevicesFiles)
                {
                    // A file that fails to read or deserialize is logged and skipped, so the
                    // remaining files still load.
                    try
                    {
                        var text = fileSystem.ReadAllText(filePath);
                        var result = JsonSerializer.Deserialize<ExecutorSupportedDevices>(
                                        text,
                                        new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
                        devices.Add(result!);
                    }
                    catch (Exception ex)
                    {
                        // Checking the level first avoids building the interpolated message when
                        // error logging is off.
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, $"Deserialization of {filePath} failed!");
                        }
                    }
                }
            }

            return devices;
        }

        public bool IsDeviceSupportedByExecutors(DeviceData deviceData)
        {
            // The stuck-PID lookup runs only when the direct lookup finds nothing, and the device
            // counts as supported if either lookup finds a file.
            if (QueryDfuExecutorFileNameForDevice(deviceData) == null)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"Device {deviceData.DeviceId} is not supported by any executor, will try with stuck PID, PID: {deviceData.Pid}");
                }

                if (QueryDfuExecutorFileNameForStuckDfuDevice(deviceData) == null)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"Device {deviceData.DeviceId} is not supported by any executor");
                    }

                    return false; // nothing to do as there is no executor supporting this device
                }
            }
            return true;
        }
    }
}
