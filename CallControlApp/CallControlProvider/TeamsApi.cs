/*
 * Bridges the CallControlSDK internal event and command channel to the Softphones Teams types.
 * Initialize registers OnInternalSdkEvent with the SDK under a lock, and Shutdown unregisters it
 * by passing null; a repeated call to either one returns early. SendCommand maps a Teams command
 * to the SDK command enum and sends it. Incoming SDK events are mapped back and raised through
 * teamsEvent. A value with no mapping is dropped in either direction.
 */
using System;
using CallControlSDK;

namespace CallControl.CallControlProvider
{
    public class TeamsApi : Softphones.ITeamsApi
    {
        /// <summary>
        /// Holds the registered delegate instance while it is registered, and is cleared again on
        /// Shutdown.
        /// </summary>
        private InternalEventHandlerDelegate? internalEventHandlerDelegate;

        /// <summary>
        /// Only true when the SDK reported a successful registration; a failed registration leaves
        /// it false, so a later Initialize tries again.
        /// </summary>
        private bool initialized;

        public event Action<Softphones.TeamsEvent>? teamsEvent;

        public void Initialize()
        {
            lock (initializedLock)
            {
                if (initialized)
                {
                    return;
                }

                internalEventHandlerDelegate = OnInternalSdkEvent;
                // The SDK's boolean result becomes the initialized flag directly.
                initialized = CallControlSDK.CallControl.RegisterInternalEventHandler(internalEventHandlerDelegate);
            }
        }

        public void Shutdown()
        {
            lock (initializedLock)
            {
                if (!initialized)
                {
                    return;
                }

                // The result of unregistering is discarded, and the flag is cleared regardless, so
                // Shutdown always leaves this object ready for a fresh Initialize.
                _ = CallControlSDK.CallControl.RegisterInternalEventHandler(null);
                internalEventHandlerDelegate = null;
                initialized = false;
            }
        }

        public void SendCommand(Softphones.TeamsCommand command)
        {
            // 0xFF serves as a "no mapping" sentinel. A command outside the seven cases below
            // keeps it, and the check after the switch then sends nothing.
            InternalCommand internalCommand = (InternalCommand)0xFF;
            switch (command)
            {
                case Softphones.TeamsCommand.EndCall:
                    internalCommand = InternalCommand.EndCall;
                    break;
                case Softphones.TeamsCommand.Unhold:
                    internalCommand = InternalCommand.Unhold;
                    break;
                case Softphones.TeamsCommand.Hold:
                    internalCommand = InternalCommand.Hold;
                    break;
                case Softphones.TeamsCommand.PinScreen:
                    internalCommand = InternalCommand.PinScreen;
                    break;
                case Softphones.TeamsCommand.UnpinScreen:
                    internalCommand = InternalCommand.UnpinScreen;
                    break;
                case Softphones.TeamsCommand.VolumeUp:
                    internalCommand = InternalCommand.VolumeUp;
                    break;
                case Softphones.TeamsCommand.VolumeDown:
                    internalCommand = InternalCommand.VolumeDown;
                    break;
            }

            if ((int)internalCommand != 0xFF)
            {
                CallControlSDK.CallControl.SendInternalCommand(internalCommand);
            }
        }

        private void OnInternalSdkEvent(InternalEvent internalEvent)
        {
            // This initial value is always overwritten or abandoned: an event outside the ten
            // listed cases reaches the default branch and returns without raising anything.
            Softphones.TeamsEvent outEvent = Softphones.TeamsEvent.EndCall;
            switch (internalEvent)
            {
                case InternalEvent.EndCall:
                    outEvent = Softphones.TeamsEvent.EndCall;
                    break;
                case InternalEvent.IncomingCall:
                    outEvent = Softphones.TeamsEvent.IncomingCall;
                    break;
                case InternalEvent.Hold:
                    outEvent = Softphones.TeamsEvent.Hold;
                    break;
                case InternalEvent.Unhold:
                    outEvent = Softphones.TeamsEvent.Unhold;
                    break;
                case InternalEvent.PinScreen:
                    outEvent = Softphones.TeamsEvent.PinScreen;
                    break;
                case InternalEvent.UnpinScreen:
                    outEvent = Softphones.TeamsEvent.UnpinScreen;
                    break;
                case InternalEvent.HideOptions:
                    outEvent = Softphones.TeamsEvent.HideOptions;
                    break;
                case InternalEvent.ShowOptions:
                    outEvent = Softphones.TeamsEvent.ShowOptions;
                    break;
                case InternalEvent.VolumeUp:
                    outEvent = Softphones.TeamsEvent.VolumeUp;
                    break;
                case InternalEvent.VolumeDown:
                    outEvent = Softphones.TeamsEvent.VolumeDown;
                    break;
                default:
                    return;
            }
            
            // Subscribers run synchronously inside the SDK's callback, and nothing is raised when
            // no handler is attached.
            teamsEvent?.Invoke(outEvent);
        }

        /// <summary>
        /// Serializes Initialize and Shutdown so the flag and the SDK registration cannot
        /// interleave.
        /// </summary>
        private readonly object initializedLock = new object();
    }
}
