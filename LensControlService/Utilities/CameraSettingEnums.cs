namespace LensControlService.Utilities;

/// <summary>
/// The "Tracking Speed" values of a camera, as the device library names them.
/// </summary>
public enum CameraTrackingSpeed
{
    Slow,
    Medium,
    Fast
}

/// <summary>
/// The "Frame Size" values of a camera, as the device library names them.
/// </summary>
public enum FrameSize
{
    Tight,
    Medium,
    Wide
}

/// <summary>
/// The "Camera Tracking Mode" values of a camera, as the device library names them.
/// </summary>
public static class CameraTrackingMode
{
    private static readonly string[] LibraryModes = { "Off", "Group Framing", "Speaker Framing", "Gallery", "Conversation", "Presenter", "People Framing" };

    /// <summary>
    /// The library's name for a mode given in lower case, with spaces, underscores or neither
    /// between its words ("group_framing" gives "Group Framing"); an unknown mode is returned as
    /// given.
    /// </summary>
    public static string GetTrackingModeForLibrary(string mode)
    {
        string key = mode.Replace("_", string.Empty).Replace(" ", string.Empty);
        return LibraryModes.FirstOrDefault(libraryMode => libraryMode.Replace(" ", string.Empty).Equals(key, StringComparison.OrdinalIgnoreCase)) ?? mode;
    }
}
