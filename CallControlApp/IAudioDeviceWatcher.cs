using System.Collections.Generic;

#nullable enable
namespace CallControl.CallControlApp
{
    // Method interface to obtain default Audio capture/render devices and the list of capture devices
    public interface IAudioDeviceWatcher
    {
        /// <summary>
        /// Capture devices only; render devices are exposed just as the default.
        /// </summary>
        public ICollection<IDevice> GetCaptureDeviceList();
        /// <summary>
        /// Declared non-null, so implementations must return a device even when none is present.
        /// </summary>
        public IDevice GetDefaultAudioRenderDevice();
        public IDevice GetDefaultAudioCaptureDevice();
    }
}
