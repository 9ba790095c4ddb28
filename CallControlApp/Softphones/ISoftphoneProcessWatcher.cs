using System;

namespace CallControl.Softphones
{
    /// <summary>
    /// Tells when a softphone's process starts and stops.
    /// </summary>
    public interface ISoftphoneProcessWatcher
    {
        event Action<SoftphoneProcessType> SoftphoneProcessStarted;
        event Action<SoftphoneProcessType> SoftphoneProcessStopped;
    }

    public enum SoftphoneProcessType
    {
        Zoom,
        Teams,
    }
}
