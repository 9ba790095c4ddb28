/*
 * Decides whether a device id belongs to the desktop application.
 */
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities.Device;

public static class CheckLensDesktopApplication
{
    private const string LensDeksktopLongHanldeString = "lensdesktop";
    private const string LensDeksktopShortHanldeString = "ld-";

    public static bool IsLensDesktopApplication(string deviceId, IKeyValueDatabase keyDatabase)
    {
        // True when the id equals the stored DeviceId ignoring case, or else contains lensdesktop
        // or starts with ld-, e.g. LD-1234 or my-LensDesktop-pc.
        if (string.Equals(deviceId, keyDatabase.Read("DeviceId"), StringComparison.OrdinalIgnoreCase)) return true;
        return deviceId.Contains(LensDeksktopLongHanldeString, StringComparison.OrdinalIgnoreCase) ||
               deviceId.StartsWith(LensDeksktopShortHanldeString, StringComparison.OrdinalIgnoreCase);
    }
}
