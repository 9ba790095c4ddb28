using System;
using LensControlService.Utilities;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// Snapshot of one call, built by VoipCall.GetCallInfo and sent to the service as a call event.
    /// </summary>
    public class CallInfo
    {
        public Guid PluginGuid { get; set; } = Guid.Empty;
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = "Call";
        public CallDirection Direction { get; set; }
        public int DurationMilliseconds { get; set; }
        public CallLineType LineType { get; set; }
        public CallUserAction UserAction { get; set; }
        public CallStateName StateName { get; set; }
    }
}
