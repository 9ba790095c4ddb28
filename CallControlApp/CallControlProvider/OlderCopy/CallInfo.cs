/*
 * Plain data object describing one call for reporting. VoipCall.GetCallInfo builds a new one on
 * each call, setting direction, elapsed time, line and user action from that call.
 */
using LensControlService.Utilities;

namespace CallControl.CallControlProvider
{
    public class CallInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = "Call";
        public CallDirection Direction { get; set; }
        public int DurationMilliseconds { get; set; }
        public CallLineType LineType { get; set; }
        public CallUserAction UserAction { get; set; }

        public CallStateName StateName { get; set; }
    }
}
