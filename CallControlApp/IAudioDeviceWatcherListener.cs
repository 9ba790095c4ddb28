namespace CallControl.CallControlApp
{
    // Listener interface notified when the default audio render or capture device changes.
    public interface IAudioDeviceWatcherListener
    {
        /// <summary>
        /// Both callbacks carry no arguments, so listeners must query the watcher for the new
        /// device.
        /// </summary>
        public void OnDefaultAudioRenderChanged();   // Default render device is changed
        public void OnDefaultAudioCaptureChanged();  // Default capture device is changed
    }
}
