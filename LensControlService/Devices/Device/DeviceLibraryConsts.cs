/*
 * Holds two device library name constants and the "Unknown" driver name.
 */
namespace LensControlService.Devices.Device;

public static class DeviceLibraryConsts
{
    public const string HPDocksLibraryName = "HPDocks";
    public const string LegacyLibraryName = "legacy32Lib";
    public const string DriverUnknown = "Unknown";
}
