using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// The Zoom client's version as GetZoomClientVersion fills it: four 32-bit numbers, shown as
    /// major.minor.patch.build.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ZoomClientVersion
    {
        public uint dwVerMajor;
        public uint dwVerMinor;
        public uint dwPatchLevel;
        public uint dwVerBuild;
    }
}
