namespace LensControlService.Devices.Device;

/// <summary>
/// Serialless device helper utility class.
/// </summary>
internal static class SeriallessDeviceHelper
{
    /// <summary>
    /// Dictionary containing pids as keys with their string firmware versions as values which are allowed for the device to Generate device Id.
    /// </summary>
    public static readonly Dictionary<int, string> PidFwVersionDictionary = new()
                                                                                {
                                                                                    { 0xAD05, string.Empty },
                                                                                    { 0xAD04, string.Empty },
                                                                                    { 0x760, "1001" },
                                                                                };

    /// <summary>
    /// Determines whether device id should be generated.
    /// </summary>
    /// <param name="pid">Device PID.</param>
    /// <param name="firmwareVersion">Device FW version.</param>
    /// <returns>Whether device id should be generated.</returns>
    public static bool ShouldGenerateDeviceId(int pid, string? firmwareVersion) =>
        !string.IsNullOrWhiteSpace(firmwareVersion) &&
        PidFwVersionDictionary.TryGetValue(pid, out var firmwareVersionToCheck) &&
        (string.IsNullOrWhiteSpace(firmwareVersionToCheck) || firmwareVersionToCheck == firmwareVersion);
}
