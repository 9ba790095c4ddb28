using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// Called by the SDK, on its own thread, for each audio event of the Zoom client.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AudioCallBack(ref AudioResponseData audioData);
}
