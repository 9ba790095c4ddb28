/*
 * Tracks the calls reported by plugins and the headset devices those plugins have activated. It
 * turns plugin reports into state changes on call objects and into events for upper layers.
 * SetActiveDevice and OnActiveDeviceReset keep a map from device id to the plugins using it, plus
 * a device list; GetCallControlProvider walks both to pick the Bluetooth or USB provider a
 * subclass supplies, and that provider creates each call object. Calls live in a Guid map and a
 * creation-ordered id list, with a current/background pair whose mode switches between Single and
 * Pair as the count passes one. Most public entry points take the single lockObject, which is
 * re-entered when they call each other, and softphone requests are fanned out to registered
 * listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.Plugins;

using LensControlService.Utilities;

#pragma warning disable CA1416

// ReSharper disable ConditionIsAlwaysTrueOrFalse

namespace CallControl.CallControlApp;

/// <summary>
/// Concrete subclasses only supply the two providers; call bookkeeping, device accounting and event
/// raising are all done here. The same instance serves as call event handler, state controller,
/// per-call state listener and softphone request dispatcher.
/// </summary>
public abstract class CallManager : ICallManager, ICallEventHandler, ICallStateController, ICallStateListener, ISoftphoneRequestDispatcher
{
    //
    // fields
    //
    private readonly ILogger<CallManager> logger;

    /// <summary>
    /// Readonly and set only here, so every instance runs in SingleCall; OnIncomingCall reads it to
    /// decide what state the current call must be in before another call may be created.
    /// </summary>
    private readonly OpMode opMode = OpMode.SingleCall;
    /// <summary>
    /// Single while callMap holds zero or one call, Pair once it holds two or more; only
    /// SetCallMode changes it, reached through CallCountChanged after each add and remove.
    /// </summary>
    private CallMode callMode = CallMode.Single;

    /// <summary>
    /// Holds at most two of the tracked calls: the one that state commands act on and the one kept
    /// behind it. Further calls stay in callMap and callList, outside the pair, until a removal
    /// pulls one back into the background slot.
    /// </summary>
    private readonly CallPair callPair = new();

    // list of all CallControlApp specific listeners
    private readonly ICollection<ISoftphoneRequestDispatcher> softphoneListenersList = new List<ISoftphoneRequestDispatcher>();

    /// <summary>
    /// Implemented by the subclass; GetCallControlProvider returns it for devices whose connection
    /// type is Bluetooth.
    /// </summary>
    protected abstract ICallControlProvider GetBluetoothCallControlProvider();
    /// <summary>
    /// Implemented by the subclass; used both to create calls for USB devices and to connect or
    /// disconnect the active USB device, where a null result just skips the connect or disconnect.
    /// </summary>
    protected abstract ICallControlProvider GetUSBCallControlProvider();

    // notify upper level listeners about call event
    public event Action<CallInfo> CallControlEvent;

    // notify upper level listeners that call state changed (application may suspend long-running background tasks during the call)
    public event Action<bool> InCallStateChanged;

    // basic lock for thread synchronization
    private readonly object lockObject = new();

    //
    // active device accounting
    //

    // Device 2 Plugins mapping, To answer which plugins have activated one specific device
    private ConcurrentDictionary<string, List<Guid>> activeDeviceId2PluginGuids = new ConcurrentDictionary<string, List<Guid>>();
    // Devices list for quick access
    private List<IDevice> activeDevicesList = new List<IDevice>();

    //
    // calls
    //

    // call state accounting data structures:
    private readonly Dictionary<Guid, ICall> callMap = new(); // system-wide call Guid -> call
    /// <summary>
    /// Ids are appended in AddCall, so the list is in creation order with index 0 the earliest
    /// surviving call; RemoveCall searches it to refill the background slot and
    /// GetAllCallIdsForPlugin walks it to list a plugin's calls.
    /// </summary>
    private readonly List<Guid> callList = new(); // keep calls sorted by ascending call idle time; index 0 is the oldest one

    //
    // constructor
    //
    public
    CallManager(ILoggerFactory loggerFactory)
    {
        // Only the logger is built here; providers come from the abstract getters each time a call
        // or device operation needs one.
        logger = loggerFactory.CreateLogger<CallManager>();
    }

    //
    // helper methods
    //

    // select active provider
    private ICallControlProvider GetCallControlProvider(Guid pluginGuid)
    {
        // Callers usually already hold this lock; C# locks are re-entrant, so taking it again on
        // the same thread does not block.
        lock (this.lockObject)
        {
            // Stays empty when no device lists the plugin, and the IsNullOrEmpty check below then
            // returns null.
            string foundDeviceId = string.Empty;
            // Look up for any device id, that contains provided pluginId
            foreach ((string deviceId, List<Guid> pluginGuids) in this.activeDeviceId2PluginGuids)
            {
                // The first device in the dictionary's enumeration order that lists the plugin
                // wins; ConcurrentDictionary does not define that order, so when one plugin has
                // activated several devices, which one is used is not fixed.
                if (pluginGuids.Contains(pluginGuid))
                {
                    foundDeviceId = deviceId;
                    break;
                }
            }

            if (string.IsNullOrEmpty(foundDeviceId))
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                    this.logger.LogWarning($"GetCallControlProvider() - cannot find call control provider for plugin {pluginGuid}");
                return null;
            }

            // Device objects live separately in activeDevicesList; the match is an ordinal string
            // comparison against GetId().
            var foundDevice = this.activeDevicesList.FirstOrDefault(d => string.Equals(d.GetId(), foundDeviceId));
            // A plugin mapped to a device id with no matching IDevice in the list also yields
            // null.
            if (foundDevice == null)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                    this.logger.LogWarning($"GetCallControlProvider() - cannot find call control provider - active device is not selected!");
                return null;
            }

            // Choose a provider based on the connection type
            switch (foundDevice.GetConnectionType())
            {
                // Bluetooth devices map to the subclass's Bluetooth provider, USB devices to the
                // USB provider.
                case DeviceConnectionType.Bluetooth:
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                        this.logger.LogInformation($"GetCallControlProvider() - active device is Bluetooth device");
                    return GetBluetoothCallControlProvider();
                }

                case DeviceConnectionType.USB:
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                        this.logger.LogInformation($"GetCallControlProvider() - active device is USB device");
                    return GetUSBCallControlProvider();
                }

                // Any other connection type yields null: OnIncomingCall then returns without a
                // call, CreateOutgoingCall returns false and OnCallMuted skips the mute.
                default:
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                        this.logger.LogWarning($"GetCallControlProvider() - cannot find call control provider - active device is neither Bluetooth nor Usb!");
                    return null;
                }
            }
        }
    }

    // add call to system-wide map and switch to multi-call mode if needed
    private void AddCall(ICall call)
    {
        // A duplicate call id is fatal: it is logged and an exception thrown before anything
        // changes, so map, list and pair stay as they were.
        if (!this.callMap.TryAdd(call.Id, call))
        {
            if (this.logger.IsEnabled(LogLevel.Error))
                this.logger.LogError("AddCall(): {@callId} already exists.", call.Id);
            throw new Exception();
        }
        
        // Appended at the end, which keeps callList in creation order.
        this.callList.Add(call.Id);

        if (this.logger.IsEnabled(LogLevel.Information))
            this.logger.LogInformation("AddCall(): {@callId} created, type: {@callType}.", call.Id, call.Type);

        // switch to call pair mode and swap current & background calls if needed
        CallCountChanged();
        // CallCountChanged has already run, so callMode reflects the new count. Example: A is
        // current alone (Single); adding B makes two calls, the mode becomes Pair, A moves to
        // background and B becomes current. Adding C while B is current and A background pushes B
        // to background and leaves A only in the map and list.
        if (this.callMode == CallMode.Pair)
            this.callPair.backgroundCall = this.callPair.currentCall;
        // The newest call always becomes current.
        this.callPair.currentCall = call;

        // register the listener to call state changes
        call.RegisterSoftphoneRequestListener(this);
        // Listener registration is the last step; RemoveCall undoes both registrations.
        call.RegisterCallListener(this);
    }

    // remove call from system-wide map and switch to single-call mode if needed
    private void RemoveCall(ICall call)
    {
        // Removing an unknown call is fatal: logged and thrown before the list, mode or pair are
        // touched.
        if (!this.callMap.Remove(call.Id))
        {
            if (this.logger.IsEnabled(LogLevel.Error))
                this.logger.LogError("RemoveCall(): {@callId} does not exist.", call.Id);
            throw new Exception();
        }

        // Drops the first matching id; ids are unique because AddCall rejects duplicates in the
        // map.
        this.callList.Remove(call.Id);

        if (this.logger.IsEnabled(LogLevel.Information))
            this.logger.LogInformation("RemoveCall(): {@callId} removed, type: {@callType}.", call.Id, call.Type);

        // switch to single call mode if needed
        CallCountChanged();

        // The removed call is already out of callMap, so the mode broadcast from CallCountChanged
        // reached only the remaining calls; these two lines detach this manager from the removed
        // call.
        call.UnregisterSoftphoneRequestListener(this);
        call.UnregisterCallListener(this);

        // update call pair as needed
        if (call == this.callPair.currentCall)
        {
            // switch background call to current
            this.callPair.currentCall = this.callPair.backgroundCall;
            // Removing the current call promotes the background call, and current becomes null
            // when there was none.
            this.callPair.backgroundCall = null;
        }
        else if (call == this.callPair.backgroundCall)
            this.callPair.backgroundCall = null; // switch background call to null; current call remains unchanged

        // find the oldest call (if any) and switch it to current call
        if (this.callPair.backgroundCall == null && this.callList.Count >= 2) // 2 calls: 1 current and 1 background
        {
            // FindLast scans from the end, so the most recently added remaining call other than
            // the current one fills the background slot. Example: callList [A, B, C], current C,
            // background B; removing C promotes B, leaves [A, B], and FindLast picks A.
            var callId = this.callList.FindLast(id => id != this.callPair.currentCall.Id);
            // FindLast returns default(Guid), which is Guid.Empty, when no id matches; that is
            // logged and thrown.
            if (callId.Equals(Guid.Empty))
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("Background call not found");
                throw new Exception();
            }

            // FindCall throws when the id is missing from callMap, so callList and callMap have to
            // stay in step.
            this.callPair.backgroundCall = FindCall(callId);
        }

        // remove all calls?
        if (this.callPair.currentCall == null)
        {
            // Reached once the last call is gone; the mode was already set to Single by
            // CallCountChanged and nothing else is reset.
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("No more calls");
        }
    }

    // find call by Id
    private ICall FindCall(Guid callId)
    {
        ICall call = null;
        // TryGetValue lets the miss be logged before throwing; callers get either a non-null call
        // or an exception.
        if (!this.callMap.TryGetValue(callId, out call))
        {
            if (this.logger.IsEnabled(LogLevel.Error))
                this.logger.LogError("Call {@callId} not found in map.", callId);
            throw new Exception();
        }
        
        return call;
    }

    // switch to multi-call mode if needed
    private void CallCountChanged()
    {
        // Counts callMap, not the pair, so three or more calls still mean Pair; zero calls count
        // as Single.
        if (this.callMap.Count <= 1)
            SetCallMode(CallMode.Single);
        else
            SetCallMode(CallMode.Pair);
    }

    private void SetCallMode(CallMode callMode)
    {
        // An unchanged mode does nothing, not even a broadcast, so adding a third call does not
        // re-send Pair; on a change each call in callMap is told the new mode.
        if (this.callMode != callMode)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("Call mode changed: {@thisCallMode} ---> {@callMode}", this.callMode, callMode);

            // set new mode
            this.callMode = callMode;

            // broadcast to all calls
            foreach (var pair in this.callMap)
                pair.Value.SetCallMode(callMode);
        }
    }

    //
    // System event handlers
    //    
    public void OnIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone)
    {
        // The state check, provider lookup and AddCall all run under the lock, so they see one
        // consistent pair.
        lock (this.lockObject)
        {
            // An empty id from the plugin is replaced with a fresh Guid, so a caller that supplies
            // no id still gets a distinct callMap key.
            if (callId.Equals(Guid.Empty))
                callId = Guid.NewGuid();

            if (this.callPair.currentCall != null)
            {
                // With opMode fixed at SingleCall, a new incoming call is only accepted while the
                // current call is Idle; any other state logs and throws, and no call is created.
                if (this.opMode == OpMode.SingleCall)
                {
                    if (this.callPair.currentCall.State != CallState.Idle)
                    {
                        if (this.logger.IsEnabled(LogLevel.Error))
                            this.logger.LogError("OnIncomingCall() error: bad state: {@callPairCurrentCallState}", this.callPair.currentCall.State);
                        throw new Exception();
                    }
                }
                else if (this.opMode == OpMode.MultiCall)
                {
                    // In MultiCall a current call in Reject state is taken as finished and the new
                    // call goes ahead.
                    if (this.callPair.currentCall.State == CallState.Reject) // since we cannot receive Call::Disconnect Event, the Reject state means end of call
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                            this.logger.LogInformation("Incoming call, multi-call dialog is shown, waiting for input...");
                    }
                    else if (this.callPair.currentCall.State != CallState.Idle || this.callPair.currentCall.State != CallState.Incoming)
                    {
                        if (this.logger.IsEnabled(LogLevel.Error))
                            this.logger.LogError("OnIncomingCall() error: bad state: {@callPairCurrentCallState}", this.callPair.currentCall.State);
                        throw new Exception();
                    }
                }
                else
                {
                    // An OpMode value outside the two members is rejected with an exception.
                    if (this.logger.IsEnabled(LogLevel.Error))
                        this.logger.LogError("OnIncomingCall() error: bad opmode: {@opMode}", this.opMode);
                    throw new Exception();
                }
            }

            //
            // create a new call only if we are ready for it:
            // in single call mode we require call state == Idle
            // in multi-call mode we require calls state == Incoming or Idle
            ICallControlProvider ccProvider = GetCallControlProvider(pluginId);
            // No device activated by this plugin, or an unsupported connection type, means no call
            // object is made; the caller sees a plain return with only a warning logged.
            if (ccProvider == null)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                    this.logger.LogWarning("OnIncomingCall() - cannot find call control provider");
                return;
            }

            // The provider builds the call object; the manager only tracks it from here on.
            ICall call = ccProvider.CreateIncomingCall(pluginId, callId, contactName, contactNumber, contactImage, callDetails, ringtone);

            AddCall(call);

            // After AddCall currentCall is the call just created, so SetCallIncoming marks the new
            // call, not the earlier one.
            if (this.callPair.currentCall != null)
                this.callPair.currentCall.SetCallIncoming(); // set to Incoming
        }
    }

    //
    // OutCall requested
    //
    public void OnOutgoingCall(Guid pluginId, Guid callId, string contactName)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
            this.logger.LogInformation("OnOutgoingCall()");

        // InCallStateChanged(true) is raised only when a call was actually created, after
        // CreateOutgoingCall has released the lock.
        if (CreateOutgoingCall(pluginId, callId, contactName))
            InCallStateChanged?.Invoke(true);
    }

    public bool CreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
    {
        lock (this.lockObject)
        {
            // Same id defaulting as for incoming calls.
            if (callId == Guid.Empty)
                callId = Guid.NewGuid();

            if (this.callPair.currentCall != null)
            {
                // Unlike incoming calls there is no multi-call branch: any existing current call
                // must be Idle or the method throws.
                if (this.callPair.currentCall.State != CallState.Idle)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                        this.logger.LogError("CreateOutgoingCall() error: bad state: {@callPairCurrentCallState}", this.callPair.currentCall.State);
                    throw new Exception();
                }
            }

            ICallControlProvider ccProvider = GetCallControlProvider(pluginId);
            // false tells OnOutgoingCall not to signal the in-call state.
            if (ccProvider == null)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                    this.logger.LogWarning("CreateOutgoingCall() - cannot find call control provider");
                return false;
            }

            ICall call = ccProvider.CreateOutgoingCall(pluginId, callId, contactName);

            AddCall(call);

            // The outgoing call goes straight to Active; after AddCall currentCall is the call
            // just created.
            this.callPair.currentCall.SetCallActive();
        }

        // true only when a call was created and added.
        return true;
    }

    //
    // outgoing call when an incoming call is in progress
    //
    public void OnEndCallAndCreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
            this.logger.LogInformation("OnEndCallAndCreateOutgoingCall: {@callId}, {@contactName}.", callId, contactName);

        if (this.callPair.currentCall != null)
        {
            // Only an Active or Reject current call may be replaced; with no current call the
            // method just creates the outgoing call.
            if (this.callPair.currentCall.State != CallState.Active && this.callPair.currentCall.State != CallState.Reject)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("OnEndCallAndCreateOutgoingCall() error: bad state: {@callPairCurrentCallState}", this.callPair.currentCall.State);
                throw new Exception();
            }
        }

        // we have to preserve start time of the ended call
        DateTime startTime = DateTime.UtcNow;
        if (this.callPair.currentCall != null)
        {
            // Without a current call the new call keeps UtcNow; otherwise it inherits the ended
            // call's StartTime.
            startTime = this.callPair.currentCall.StartTime; // setting start time to incoming call start time

            // An empty id means the current call is the one replaced, and the new outgoing call
            // then reuses its id.
            if (callId == Guid.Empty)
                callId = this.callPair.currentCall.Id;

            // SetCallEnded ends the call with this id, or the current call if the id is unknown.
            SetCallEnded(callId); // remove current call
        }

        // The same callId goes to the new call; when it named the ended call, reusing it is
        // allowed because that call has already left callMap. InCallStateChanged is not raised on
        // this path.
        CreateOutgoingCall(pluginId, callId, contactName); // create new call


        if (this.callPair.currentCall != null)
        {
            // StartTime is overwritten after creation, since the provider's CreateOutgoingCall
            // takes no start time.
            this.callPair.currentCall.StartTime = startTime; // reset the start time to incoming call start time
        }
    }

    //
    // user accepted the incoming call
    //
    public void SetCallAccepted(Guid callId)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("SetCallAccepted()");

            // The callId argument is not consulted; acceptance always applies to the current call.
            if (this.callPair.currentCall != null)
            {
                this.callPair.currentCall.SetCallAccepted();
                CallInfo info = this.callPair.currentCall.GetCallInfo();
                // The info is read after SetCallAccepted and its StateName forced to Accepted
                // before it goes out in CallControlEvent.
                info.StateName = CallStateName.Accepted;
                this.CallControlEvent?.Invoke(info);
                // Both events fire while the lock is held, so a handler that calls back into this
                // manager on the same thread re-enters the lock instead of blocking.
                this.InCallStateChanged?.Invoke(true);
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SetCallAccepted(), call is null");
            }
        }
    }

    // most likely this method will end up in a listener
    public void OnCallAccepted(Guid pluginId, Guid callId)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
            this.logger.LogInformation($"OnCallAccepted() - pluginId: {pluginId}, callId: {callId}");
        // Plain delegation; pluginId appears only in the log line.
        SetCallAccepted(callId);
    }

    // user ended the call
    public void SetCallEnded(Guid callId)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("CallManager::SetCallEnded: {@callId}.", callId);

            // The call with callId is ended; if no call has that id, the current call is ended.
            if (!this.callMap.TryGetValue(callId, out var call))
                call = this.callPair.currentCall;
            if (call != null)
            {
                // The call object is ended first, while it is still in the map and pair.
                call.SetCallEnded();
                // RemoveCall rebalances the pair and may pull another tracked call into the
                // background slot.
                RemoveCall(call);
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SetCallEnded(), call is null");
            }
        }
    }

    // most likely this method will end up in a listener
    public void OnCallEnded(Guid pluginId, Guid callId)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation($"OnCallEnded() - pluginId: {pluginId}, callId: {callId}");

            // Nothing is ended when there is no current call, even if callId names a tracked call.
            if (this.callPair.currentCall != null)
            {
                // Captured before SetCallEnded because removal changes the pair; the reported info
                // is the current call's even when callId names the background call.
                var info = this.callPair.currentCall.GetCallInfo();
                info.StateName = CallStateName.Disconnected;

                SetCallEnded(callId);

                this.CallControlEvent?.Invoke(info);
                // InCallStateChanged(false) is raised after each ended call, whether or not other
                // calls remain.
                this.InCallStateChanged?.Invoke(false);
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                    this.logger.LogWarning("OnCallEnded(), call is null (CC started while call is in progress?");
            }
        }
    }

    // user put the call on hold
    public void SetCallHeld(Guid callId)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("SetCallHeld()");

            // Hold, like accept and unhold, acts on the current call and ignores callId.
            if (this.callPair.currentCall != null)
            {
                this.callPair.currentCall.SetCallHeld();
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SetCallHeld(), call is null");
            }
        }
    }

    // most likely this method will end up in a listener
    public void OnCallHeld(Guid pluginId, Guid callId)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
            this.logger.LogInformation($"OnCallHeld() - pluginId: {pluginId}, callId: {callId}");
        // Plain delegation; the ids are only logged.
        SetCallHeld(callId);
    }

    // switch the call from hold to active
    public void SetCallUnHeld(Guid callId)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("SetCallUnHeld()");

            if (this.callPair.currentCall != null)
            {
                this.callPair.currentCall.SetCallUnHeld();
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SetCallUnHeld(), call is null");
            }
        }
    }

    // most likely this method will end up in a listener
    public void OnCallUnHeld(Guid pluginId, Guid callId)
    {
        // Repeats the steps of SetCallUnHeld directly rather than delegating, with its own log
        // text.
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation($"OnCallUnHeld() - pluginId: {pluginId}, callId: {callId}");

            if (this.callPair.currentCall != null)
            {
                this.callPair.currentCall.SetCallUnHeld();
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("OnCallUnHeld(), call is null");
            }
        }

    }

    // most likely this method will end up in a listener
    public void OnCallMuted(Guid pluginId, Guid callId, bool isMute)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation($"OnCallMuted() - pluginId: {pluginId}, callId: {callId} muted: {isMute}");


            // Mute goes to the provider chosen from the plugin's active device, not to a call
            // object; with no provider it does nothing beyond the lookup's own warning.
            ICallControlProvider ccProvider = GetCallControlProvider(pluginId);
            ccProvider?.SetCallMuted(isMute);
        }
    }

    /// <summary>
    /// Keeps the two pair members informed of each other: a change on the current call is passed to
    /// the background call and the reverse. Ids matching neither member, including calls outside
    /// the pair, are ignored.
    /// </summary>
    public void OnCallStateChanged(Guid pluginId, Guid callId, CallState callState)
    {
        lock (this.lockObject)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation($"OnCallStateChanged() - pluginId: {pluginId}, callId: {callId}, callState: {callState}");

            if (this.callPair.currentCall != null && callId == this.callPair.currentCall.Id)
            {
                this.callPair.backgroundCall?.OnBuddyCallStateChanged(callId, callState);
            }

            if (this.callPair.backgroundCall != null && callId == this.callPair.backgroundCall.Id)
            {
                this.callPair.currentCall?.OnBuddyCallStateChanged(callId, callState);
            }
        }
    }
    //
    // softphone request dispatcher - used by all widgets to send requests to softphone
    //
    public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
    {
        lock (this.lockObject)
        {
            // Duplicates are not filtered, so a listener registered twice receives each request
            // twice.
            this.softphoneListenersList.Add(listener);
        }
    }

    public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
    {
        lock (this.lockObject)
        {
            // Removes one registration; a listener added twice stays registered once.
            this.softphoneListenersList.Remove(listener);
        }
    }

    public void OnActiveDeviceReset(Guid pluginId, IDevice device)
    {
        try
        {
            // GetId is read before the lock; an exception from it, as from anything inside, is
            // caught below and only logged.
            var deviceId = device.GetId();
            lock (this.lockObject)
            {
                // Reset only proceeds for a device recorded by SetActiveDevice; otherwise it logs
                // and returns without touching calls.
                if (!this.activeDeviceId2PluginGuids.ContainsKey(deviceId))
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                        this.logger.LogError($"OnActiveDeviceReset() Device {deviceId} was not activated");
                    return;
                }
                
                // The plugin is removed from the device's list before its calls are ended, so the
                // Count check below already excludes it.
                if (!this.activeDeviceId2PluginGuids[deviceId].Remove(pluginId))
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                        this.logger.LogError($"OnActiveDeviceReset() Device {deviceId} was not activated for plugin {pluginId}");
                    return;
                }

                // Ids are collected into a separate list first, because OnCallEnded removes
                // entries from callList and callMap while the loop runs.
                var ongoingPluginCalls = GetAllCallIdsForPlugin(pluginId);
                // Each call goes through OnCallEnded, so upper listeners get a Disconnected
                // CallControlEvent and InCallStateChanged(false) per call.
                foreach (var callid in ongoingPluginCalls)
                {
                    // call OnCallEnded to send messages like SetInCallLampFalse etc
                    OnCallEnded(pluginId, callid);
                }

                // If there is still some plugins using this device - don't disconnect from it
                // Other plugins might still have calls
                if (this.activeDeviceId2PluginGuids[deviceId].Count > 0)
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                        this.logger.LogWarning($"OnActiveDeviceReset() Active device {deviceId} for plugin {pluginId} is being used by other plugins - skip device disconnection step");
                    return;
                }

                // Reached only when no plugin uses the device any more; Bluetooth and unknown
                // types share the default branch and need no disconnect.
                switch (device.GetConnectionType())
                {
                    case DeviceConnectionType.Bluetooth:
                    default:
                    {
                        // don't need anything here, connection to headset with BT can not be established with CallControl
                        // Only having BT headset name paired with PC in Windows can help to have calls work
                        // Headset device is connected automatically by Windows as needed
                        if (this.logger.IsEnabled(LogLevel.Information))
                            this.logger.LogInformation($"OnActiveDeviceReset() No need to disconnect from active bluetooth device {deviceId} for plugin {pluginId}");
                        break;
                    }

                    case DeviceConnectionType.USB:
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                            this.logger.LogInformation($"OnActiveDeviceReset() Disconnect from active USB device {deviceId} for plugin {pluginId}");
                        // The USB provider holds the device connection; ?. skips the disconnect
                        // when the subclass returns no provider.
                        GetUSBCallControlProvider()?.DisconnectActiveDevice();
                        break;
                    }
                }

                // Both device records are dropped only once the last plugin has gone, keeping the
                // map and the list that GetCallControlProvider searches in step.
                this.activeDeviceId2PluginGuids.TryRemove(deviceId, out var _);
                this.activeDevicesList.Remove(device);

                if (this.logger.IsEnabled(LogLevel.Information))
                    this.logger.LogInformation($"OnActiveDeviceReset() CallManager active device {deviceId} for plugin {pluginId} successfully reset");
            }
        }
        catch (Exception ex)
        {
            // Logged and not rethrown to the caller.
            if (this.logger.IsEnabled(LogLevel.Error))
                this.logger.LogError(ex, $"OnActiveDeviceReset(): Exception while deactivating device");
        }
    }

    public void SetActiveDevice(Guid pluginId, IDevice device)
    {
        try
        {
            string deviceId = device.GetId();
            // Three cases run under the lock: the same plugin and device again is a no-op, a
            // device already used by another plugin just gains this plugin, and otherwise a
            // connection is made and the device recorded.
            lock (this.lockObject)
            {
                // Check for the same active device combination
                if (this.activeDeviceId2PluginGuids.ContainsKey(deviceId) && this.activeDeviceId2PluginGuids[deviceId].Contains(pluginId))
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                        this.logger.LogWarning($"SetActiveDevice() Device {deviceId} was already activated for plugin {pluginId}");
                    return;
                }

                // Check if the device is already active by any plugin
                if (this.activeDeviceId2PluginGuids.ContainsKey(deviceId) && this.activeDeviceId2PluginGuids[deviceId].Count > 0)
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                        this.logger.LogWarning($"SetActiveDevice() Device {deviceId} was already activated by other plugin - skip device connection establishing step");

                    // Sharing a device skips the connect step, so the connection made for the
                    // first plugin serves the others.
                    this.activeDeviceId2PluginGuids[deviceId].Add(pluginId);

                    return;
                }

                // Based on connection type - connect to device
                switch (device.GetConnectionType())
                {
                    // Bluetooth and unknown connection types need no connect call; only USB
                    // devices are connected here, by serial number.
                    case DeviceConnectionType.Bluetooth:
                    default:
                    {
                        // Don't do anything for now with BT connection
                        // Device will be connected automatically once it is paired with BT in Windows
                        // And there is a call initiated from headset
                        if (this.logger.IsEnabled(LogLevel.Information))
                            this.logger.LogInformation($"SetActiveDevice() No need to connect to active bluetooth device {deviceId} for plugin {pluginId}");
                        break;
                    }

                    case DeviceConnectionType.USB:
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                            this.logger.LogInformation($"SetActiveDevice() Connect to active USB device {deviceId} for plugin {pluginId}");
                        // A null USB provider skips the connect, but the device is still recorded
                        // below.
                        GetUSBCallControlProvider()?.ConnectActiveDevice(device.GetDeviceSerialNumber());
                        break;
                    }
                }

                // The early return above means this branch only sees an entry whose plugin list is
                // empty; in that case the device is not appended to activeDevicesList.
                if (this.activeDeviceId2PluginGuids.ContainsKey(deviceId))
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                        this.logger.LogInformation($"SetActiveDevice() Ading new plugin {pluginId} for existing device {deviceId}");
                    this.activeDeviceId2PluginGuids[deviceId].Add(pluginId);
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                        this.logger.LogInformation($"SetActiveDevice() Ading new plugin {pluginId} for new device {deviceId}");
                    // A new device gets both its map entry and its place in activeDevicesList,
                    // which GetCallControlProvider searches by id.
                    this.activeDeviceId2PluginGuids[deviceId] = new List<Guid> { pluginId };
                    this.activeDevicesList.Add(device);
                }

                if (this.logger.IsEnabled(LogLevel.Information))
                    this.logger.LogInformation($"SetActiveDevice() CallManager successfully activated device {deviceId} for plugin {pluginId}");
            }
        }
        catch (Exception ex)
        {
            // Logged and not rethrown to the caller.
            if (this.logger.IsEnabled(LogLevel.Error))
                this.logger.LogError(ex, $"SetActiveDevice(): Exception while activating device");
        }
    }

    //
    // handlers
    //
    public void SendSetMuteRequest(Guid pluginId, bool isMuted)
    {
        // AddCall registers this manager with each added call as its softphone request listener;
        // each Send method passes a request on to every listener registered here, in registration
        // order. Holding the lock keeps registration from changing mid-loop from another thread.
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendSetMuteRequest(pluginId, isMuted);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendSetMuteRequest(): Exception: {@message}", ex.Message);
                // A throwing listener stops the loop, so later listeners miss the request; the
                // error is logged and rethrown.
                throw;
            }
        }
    }

    /// <summary>
    /// Same fan-out and error handling as SendSetMuteRequest; callId is Guid.Empty when the caller
    /// omits it.
    /// </summary>
    public void SendAnswerCallRequest(Guid pluginId, Guid callId = default)
    {
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendAnswerCallRequest(pluginId, callId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendAnswerCallRequest(): Exception: {@message}", ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Same fan-out pattern; an omitted callId arrives at listeners as Guid.Empty.
    /// </summary>
    public void SendEndCallRequest(Guid pluginId, Guid callId = default)
    {
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendEndCallRequest(pluginId, callId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendEndCallRequest(): Exception: {@message}", ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Same fan-out pattern; listeners receive the hold request in registration order.
    /// </summary>
    public void SendHoldCallRequest(Guid pluginId, Guid callId = default)
    {
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendHoldCallRequest(pluginId, callId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendHoldCallRequest(): Exception: {@message}", ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Same fan-out pattern; a listener exception aborts the rest and propagates.
    /// </summary>
    public void SendFlashRequest(Guid pluginId, Guid callId = default)
    {
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendFlashRequest(pluginId, callId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendFlashRequest(): Exception: {@message}", ex.Message);
                throw;
            }
        }
    }
    
    /// <summary>
    /// Same fan-out pattern; callId defaults to Guid.Empty.
    /// </summary>
    public void SendRejectCallRequest(Guid pluginId, Guid callId = default)
    {
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendRejectCallRequest(pluginId, callId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendRejectCallRequest(): Exception: {@message}", ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Same fan-out pattern; listeners receive the resume request in registration order.
    /// </summary>
    public void SendResumeCallRequest(Guid pluginId, Guid callId = default)
    {
        lock (this.lockObject)
        {
            try
            {
                foreach (var softphoneRequestDispatcher in this.softphoneListenersList)
                    softphoneRequestDispatcher.SendResumeCallRequest(pluginId, callId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                    this.logger.LogError("SendResumeCallRequest(): Exception: {@message}", ex.Message);
                throw;
            }
        }
    }

    // in this method we should terminate all calls allocated for that plugin
    public void OnPluginEndAllCalls(Guid pluginId)
    {
        try
        {
            lock (this.lockObject)
            {
                // Ending calls here has the same effect as device reset: each id ends the call
                // with that id.
                var ongoingPluginCalls = GetAllCallIdsForPlugin(pluginId);
                // The ids are a snapshot, so ending calls inside the loop does not disturb the
                // enumeration; unlike a device reset, the plugin's device mapping is left as it
                // is.
                foreach (var callid in ongoingPluginCalls)
                {
                    // Update internal calls tracking
                    OnCallEnded(pluginId, callid);
                }
            }
        }
        catch (Exception ex) 
        {
            // An exception from any call's ending is logged and swallowed; calls after the failing
            // one stay tracked.
            if (this.logger.IsEnabled(LogLevel.Error))
                this.logger.LogError(ex, $"OnPluginEndAllCalls(): Exception");
        }
    }

    /// <summary>
    /// Walks a copy of callList, so results come back in creation order, filtered by the PluginId
    /// stored on each call. The result is a fully built list rather than a lazy sequence, which
    /// lets callers end calls while iterating it.
    /// </summary>
    private IEnumerable<Guid> GetAllCallIdsForPlugin(Guid pluginId)
    {
        var result = new List<Guid>();
        lock (this.lockObject)
        {
            foreach (var id in this.callList.ToList())
            {
                if (this.callMap.TryGetValue(id, out var call) && call.PluginId == pluginId)
                {
                    result.Add(call.Id);
                }
            }
        }
        return result;
    }

    //
    // internal classes
    //
    public enum OpMode
    {
        /// <summary>
        /// The only mode any instance uses, since opMode is readonly and initialised to it.
        /// </summary>
        SingleCall,
        /// <summary>
        /// Handled in OnIncomingCall, where it lets a new call in while the current call is in
        /// Reject state.
        /// </summary>
        MultiCall
    }

    // call pair info
    private class CallPair
    {
        /// <summary>
        /// The call that accept, hold, unhold and the end fallback act on; set to each newly added
        /// call and refilled from the background slot on removal.
        /// </summary>
        public ICall currentCall;
        /// <summary>
        /// Either the previous current call or the newest other remaining call chosen in
        /// RemoveCall; null when empty.
        /// </summary>
        public ICall backgroundCall;
    }
}
