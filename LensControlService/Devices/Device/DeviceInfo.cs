/*
 * A plain mutable holder for one device's identity and location: vendor and product ids,
 * connection type, serial number, device type, firmware version, address and path. It has no
 * logic.
 */
using System.Diagnostics.CodeAnalysis;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1600:Elements should be documented")]
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1649:File name should match first type name")]
[SuppressMessage("ReSharper", "CommentTypo")]
internal class DeviceInfo
{
    public int Vid { get; set; }

    public int Pid { get; set; }

    public DeviceConnection ConnectionType { get; set; }

    /// <summary>
    /// The string properties have no initializer, so they stay null until set.
    /// </summary>
    public string SerialNumber { get; set; }

    public DeviceType DeviceType { get; set; }

    public string FirmwareVersion { get; set; }

    public string DeviceAddress { get; set; }

    public string DevicePath { get; set; }
}
