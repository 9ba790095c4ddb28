// Stand-in for the WinRT VoIP call API (Windows.ApplicationModel.Calls, Windows.Foundation), which
// these machines lack; written from its callers in 039 (VoipCallControlProvider,
// WindowsSystemCallController). Not the product's code. Control file WindowsCalls.control, action
// log WindowsCalls.actions.log beside the app.
using StandIn;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.ApplicationModel.Calls
{
    using Windows.Foundation;

    /// <summary>
    /// Windows also defines None and Video; only Audio exists here.
    /// </summary>
    public enum VoipPhoneCallMedia
    {
        Audio = 1,
    }

    /// <summary>
    /// Empty here; the WinRT class carries AcceptedMedia.
    /// </summary>
    public sealed class CallAnswerEventArgs
    {
    }

    /// <summary>
    /// Empty here; the WinRT class carries RejectReason.
    /// </summary>
    public sealed class CallRejectEventArgs
    {
    }

    /// <summary>
    /// Empty here; the WinRT class carries the new State.
    /// </summary>
    public sealed class CallStateChangeEventArgs
    {
    }

    /// <summary>
    /// The system's call coordinator. Control lines ("AnswerRequested", "EndRequested",
    /// "HoldRequested", "RejectRequested", "ResumeRequested", each optionally followed by a call's
    /// context id) raise the request on that call, else on the last one created and not ended.
    /// </summary>
    public sealed class VoipCallCoordinator
    {
        private static readonly VoipCallCoordinator Default = new();
        private readonly List<VoipPhoneCall> calls = new();
        private readonly StandInFiles files;

        /// <summary>
        /// Unlike the system's coordinator, this one is driven by lines of WindowsCalls.control,
        /// which its creation empties.
        /// </summary>
        private VoipCallCoordinator() => files = new StandInFiles("WindowsCalls", OnControlLine);

        public static VoipCallCoordinator GetDefault() => Default;

        /// <summary>
        /// Only logs and tracks the call: no system call notification appears, and images, details,
        /// ringtone and ringTimeout are ignored, so ringing never times out.
        /// </summary>
        public VoipPhoneCall RequestNewIncomingCall(string context, string contactName, string contactNumber, Uri contactImage, string serviceName, Uri brandingImage, string callDetails, Uri ringtone, VoipPhoneCallMedia media, TimeSpan ringTimeout)
        {
            files.Log($"RequestNewIncomingCall {context} \"{contactName}\" \"{contactNumber}\" \"{serviceName}\" {media}");
            return Add(new VoipPhoneCall(this, context, contactName, media));
        }

        public VoipPhoneCall RequestNewOutgoingCall(string context, string contactName, string serviceName, VoipPhoneCallMedia media)
        {
            files.Log($"RequestNewOutgoingCall {context} \"{contactName}\" \"{serviceName}\" {media}");
            return Add(new VoipPhoneCall(this, context, contactName, media));
        }

        /// <summary>
        /// Written to the action log only.
        /// </summary>
        public void NotifyMuted() => files.Log("NotifyMuted");

        public void NotifyUnmuted() => files.Log("NotifyUnmuted");

        internal void Record(VoipPhoneCall call, string what, bool ended = false)
        {
            if (ended)
            {
                lock (calls)
                {
                    calls.Remove(call);
                }
            }

            files.Log(what);
        }

        private VoipPhoneCall Add(VoipPhoneCall call)
        {
            lock (calls)
            {
                calls.Add(call);
            }

            return call;
        }

        private void OnControlLine(string line)
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            VoipPhoneCall? call;
            lock (calls)
            {
                call = words.Length == 1 ? calls.LastOrDefault()
                    : calls.LastOrDefault(c => string.Equals(c.Context, words[1], StringComparison.OrdinalIgnoreCase));
            }

            if (words.Length > 2 || call == null)
            {
                files.Log(call == null ? "control error: no such call" : "control error: expected \"<Request> [<context>]\"");
            }
            else if (!call.Raise(words[0]))
            {
                files.Log("control error: unknown request \"" + words[0] + "\"");
            }
        }
    }

    public sealed class VoipPhoneCall
    {
        private readonly VoipCallCoordinator coordinator;

        internal VoipPhoneCall(VoipCallCoordinator coordinator, string context, string contactName, VoipPhoneCallMedia media)
        {
            this.coordinator = coordinator;
            Context = context;
            ContactName = contactName;
            CallMedia = media;
        }

        public event TypedEventHandler<VoipPhoneCall, CallAnswerEventArgs>? AnswerRequested;

        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs>? EndRequested;

        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs>? HoldRequested;

        public event TypedEventHandler<VoipPhoneCall, CallRejectEventArgs>? RejectRequested;

        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs>? ResumeRequested;

        public string ContactName { get; set; }

        public VoipPhoneCallMedia CallMedia { get; set; }

        internal string Context { get; }

        public void NotifyCallAccepted(VoipPhoneCallMedia media) => coordinator.Record(this, $"NotifyCallAccepted {Context} {media}");

        public void NotifyCallActive() => coordinator.Record(this, "NotifyCallActive " + Context);

        public void NotifyCallHeld() => coordinator.Record(this, "NotifyCallHeld " + Context);

        public void NotifyCallEnded() => coordinator.Record(this, "NotifyCallEnded " + Context, ended: true);

        internal bool Raise(string request)
        {
            switch (request)
            {
                case "AnswerRequested": AnswerRequested?.Invoke(this, new CallAnswerEventArgs()); return true;
                case "EndRequested": EndRequested?.Invoke(this, new CallStateChangeEventArgs()); return true;
                case "HoldRequested": HoldRequested?.Invoke(this, new CallStateChangeEventArgs()); return true;
                case "RejectRequested": RejectRequested?.Invoke(this, new CallRejectEventArgs()); return true;
                case "ResumeRequested": ResumeRequested?.Invoke(this, new CallStateChangeEventArgs()); return true;
                default: return false;
            }
        }
    }
}
