using System;
using System.Collections.Generic;
using System.Linq;
using CallControl.CallManager;
using CallControl.Events;
using CallControl.CallControlProvider;
using CallControl.Plugins;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace CallControl.Softphones
{
    /// <summary>
    /// This class is responsible for managing softphone apps
    /// Broadly, it is responsible for loading & unloading plugins when the associated softphone apps start / stop
    /// The generic plugin wrapper interface is defined in <see cref="CallControl.Plugins.IPlugin"/>
    /// The generic plugin wrapper interface is defined in <see cref="CallControl.Plugins.IPluginLoader"/>
    /// Each call control provider is expected to implement <see cref="CallControl.CallControlProvider.ISoftphoneRequestDispatcher"/>
    /// Each call control provider is expected to implement <see cref="CallControl.Plugins.IPluginLoader"/>
    /// The Call Control library should implement <see cref="CallControl.Plugins.IPluginListener"/>
    /// </summary>
    public class SoftphoneAppManager : ISoftphonePluginManager, ISoftphoneRequestDispatcher, IPluginListener
    {
        private readonly ICallManager callManager;
        private readonly IPluginLoader pluginLoader;
        private readonly ISubscription subscription;
        private readonly ILogger<SoftphoneAppManager> logger;
        private readonly List<IPlugin> pluginList = new List<IPlugin>();
        private readonly object pluginListLock = new();
        private readonly ISoftphoneProcessWatcher softphoneProcessWatcher;
        /// <summary>
        /// Only process types in this map trigger a load or unload; any other type is ignored by
        /// SoftphoneProcessType2PluginInfo.
        /// </summary>
        private readonly Dictionary<SoftphoneProcessType, string> softphoneProcessType2Name = new() {
            { SoftphoneProcessType.Zoom, PluginName.ZOOM },
            { SoftphoneProcessType.Teams, PluginName.TEAMS }
        };
        /// <summary>
        /// Holds one record per configured plugin, replaced whole with a "with" copy on each
        /// change; guarded by supportedPluginsStatesLock.
        /// </summary>
        private readonly List<PluginState> supportedPluginsStates = new();
        private readonly object supportedPluginsStatesLock = new();

        // An event can be triggered either when the softphone process starts / stops, or,
        // when the PluginsAddin enabled state is changed (through preferences) - wield both event types into a single thread that take the plugin state change actions
        private readonly object pluginLifecycle = new();

        /// <summary>
        /// Subscribing to the watcher events and registering with the call manager happen here, so
        /// those callbacks can arrive before this constructor returns and take the lifecycle lock.
        /// </summary>
        public SoftphoneAppManager(
            IBus eventBus,
            ILogger<SoftphoneAppManager> logger,
            ICallManager callManager,
            IPluginLoader pluginLoader,
            ISoftphoneProcessWatcher softphoneProcessWatcher)
        {
            this.logger = logger;
            this.callManager = callManager;
            this.pluginLoader = pluginLoader;
            this.softphoneProcessWatcher = softphoneProcessWatcher;
            lock (supportedPluginsStatesLock) {
                foreach (PluginInfo p in PluginsConfiguration.PluginInfoList) {
                    // Every configured plugin starts enabled with its app not running and not
                    // connected, so a plugin only loads once its process is reported started.
                    supportedPluginsStates.Add(new() { Guid = p.Guid, PluginId = p.PluginId, Name = p.Name, IsEnabled = true, IsSoftphoneProcessRunning = false, IsConnectedToSoftphoneProcess = false});
                }
            }
            this.softphoneProcessWatcher.SoftphoneProcessStarted += OnSoftphoneProcessStarted;
            this.softphoneProcessWatcher.SoftphoneProcessStopped += OnSoftphoneProcessStopped;
            this.subscription = eventBus.Subscribe(nameof(SoftphoneAppManager));
            this.callManager.RegisterSoftphoneRequestListener(this);
        }

        public bool SetActiveDevice(IDevice dev, Guid pluginGuid)
        {
            return GetPlugin(pluginGuid)?.SetActiveDevice(dev) ?? false;
        }

        public void ResetActiveDevice(Guid pluginGuid)
        {
            GetPlugin(pluginGuid)?.ResetActiveDevice();
        }

        /// <summary>
        /// Returns false when the requested state equals the current one, when the GUID has no
        /// configuration, or when the load or unload fails. The enabled flag is saved before
        /// loading, so a failed load leaves the plugin enabled but unloaded until its app starts
        /// again.
        /// </summary>
        public bool EnablePlugin(Guid pluginGuid, bool isEnable)
        {
            // Locking the entire plugin state change process in order to prevent other actions while doing it
            lock (pluginLifecycle)
            {
                // An unknown GUID reads as disabled, so enabling it passes this check and is then
                // rejected by the configuration lookup below.
                bool pluginIsEnabled = IsPluginEnabled(pluginGuid);
                if (pluginIsEnabled == isEnable)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Plugin {@pluginGuid} enabled state is not changed", pluginGuid);
                    }
                    return false;
                }

                PluginInfo? pluginInfo = PluginsConfiguration.PluginInfoList.FirstOrDefault(p => p.Guid == pluginGuid);
                if (pluginInfo == null)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Failed to find plugin configuration for plugin {@pluginGuid}", pluginGuid);
                    }
                    return false;
                }

                // save the new enabled state
                UpdatePluginEnabledState(pluginGuid, isEnable);

                // load / unload plugin
                return isEnable ? LoadPlugin(pluginInfo) : UnloadPlugin(pluginInfo);
            }
        }

        public ICollection<PluginState> GetSupportedPluginsStates() {
            lock (supportedPluginsStatesLock) {
                // Returns a copy so callers can enumerate without holding the lock.
                return [.. supportedPluginsStates];
            }
        }

        public IPlugin? GetPlugin(Guid pluginGuid)
        {
            // Matches on the plugin's own GetId, unlike FindPlugin, which matches on PluginId and
            // name.
            return GetPluginList().FirstOrDefault(item => item.GetId() == pluginGuid);
        }

        /// <summary>
        /// Returns a snapshot of the loaded plugins; on failure the result is empty, never null.
        /// </summary>
        public IEnumerable<IPlugin> GetPluginList()
        {
            List<IPlugin> result = new List<IPlugin>();
            try
            {
                lock (pluginListLock)
                {
                    result = pluginList.ToList();
                }
            }
            catch (Exception ex)
            {
                if (logger?.IsEnabled(LogLevel.Error) ?? false)
                {
                    logger.LogError(ex, "GetPluginList() Failed to obtain plugins");
                }
            }
            return result;
        }

        private void AddPlugin(IPlugin plugin)
        {
            try
            {
                lock (pluginListLock)
                {
                    pluginList.Add(plugin);
                }
            }
            catch (Exception ex)
            {
                if (logger?.IsEnabled(LogLevel.Error) ?? false)
                {
                    logger.LogError(ex, "AddPlugin() Failed to add plugin " + plugin.GetName());
                }
            }
        }

        private void RemovePlugin(IPlugin plugin)
        {
            try
            {
                lock (pluginListLock)
                {
                    pluginList.Remove(plugin);
                }
            }
            catch (Exception ex)
            {
                if (logger?.IsEnabled(LogLevel.Error) ?? false)
                {
                    logger.LogError(ex, "RemovePlugin() Failed to remove plugin " + plugin.GetName());
                }
            }
        }

        private IPlugin? FindPlugin(PluginInfo pluginInfo)
        {
            try
            {
                // The name comparison ignores case, so a plugin reporting "zoom" still matches the
                // configured "Zoom".
                return GetPluginList().FirstOrDefault(p => p.GetPluginId() == pluginInfo.PluginId && String.Equals(p.GetName(), pluginInfo.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                if (logger?.IsEnabled(LogLevel.Error) ?? false)
                {
                    logger.LogError(ex, "FindPlugin() Failed to find plugin " + pluginInfo.Name);
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing for an unknown GUID. The status event is published after the lock is
        /// released, so subscribers that read plugin state do not block on it.
        /// </summary>
        internal void UpdatePluginEnabledState(Guid pluginGuid, bool isEnabled)
        {
            lock (supportedPluginsStatesLock)
            {
                int index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
                if (index == -1)
                {
                    return;
                }
                var pluginState = supportedPluginsStates[index];
                supportedPluginsStates[index] = pluginState with { IsEnabled = isEnabled };
            }
            // The event reads both flags back from the stored state rather than from the argument.
            OnPluginStatusChanged(pluginGuid, IsPluginConnectedToSoftphoneProcess(pluginGuid), IsPluginEnabled(pluginGuid));
        }

        /// <summary>
        /// Unlike the other two updates, this one publishes no status event, because the process
        /// flag is not part of PluginStatusChanged.
        /// </summary>
        internal void UpdatePluginSoftphoneProcessState(Guid pluginGuid, bool isSoftphoneProcessRunning)
        {
            lock (supportedPluginsStatesLock)
            {
                int index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
                if (index == -1)
                {
                    return;
                }
                var pluginState = supportedPluginsStates[index];
                supportedPluginsStates[index] = pluginState with { IsSoftphoneProcessRunning = isSoftphoneProcessRunning };
            }
        }

        internal void UpdatePluginConnectedToSoftphoneProcessState(Guid pluginGuid, bool isPluginConnectedToSoftphoneProcess)
        {
            lock (supportedPluginsStatesLock)
            {
                int index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
                if (index == -1)
                {
                    return;
                }
                var pluginState = supportedPluginsStates[index];
                supportedPluginsStates[index] = pluginState with { IsConnectedToSoftphoneProcess = isPluginConnectedToSoftphoneProcess };
            }
            OnPluginStatusChanged(pluginGuid, IsPluginConnectedToSoftphoneProcess(pluginGuid), IsPluginEnabled(pluginGuid));
        }

        private bool IsPluginEnabled(Guid pluginGuid) {
            lock (supportedPluginsStatesLock) {
                PluginState? pluginStatus = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
                return pluginStatus != null ? pluginStatus.IsEnabled : false;
            }
        }

        private bool IsPluginSoftphoneProcessRunning(Guid pluginGuid) {
            lock (supportedPluginsStatesLock) {
                PluginState? pluginStatus = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
                return pluginStatus != null ? pluginStatus.IsSoftphoneProcessRunning : false;
            }
        }

        private bool IsPluginConnectedToSoftphoneProcess(Guid pluginGuid) {
            lock (supportedPluginsStatesLock) {
                PluginState? pluginStatus = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
                return pluginStatus != null ? pluginStatus.IsConnectedToSoftphoneProcess : false;
            }
        }

        /// <summary>
        /// Returns null when the process type has no name mapping or no configuration with that
        /// exact name; the match is case-sensitive.
        /// </summary>
        private PluginInfo? SoftphoneProcessType2PluginInfo(SoftphoneProcessType sofphoneProcessType)
        {
            if (!softphoneProcessType2Name.TryGetValue(sofphoneProcessType, out string? pluginName))
            {
                return null;
            }
            return PluginsConfiguration.PluginInfoList.FirstOrDefault(p => p.Name == pluginName);
        }

        /// <summary>
        /// Marks the process as running before loading, because LoadPlugin refuses to load while
        /// the flag is false.
        /// </summary>
        internal void OnSoftphoneProcessStarted(SoftphoneProcessType sofphoneProcessType)
        {
            // Locking the entire plugin state change process in order to prevent any other activity / event until the end
            lock (pluginLifecycle)
            {
                try {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SoftphoneProcessStarted {sofphoneProcessType}");
                    }
                    PluginInfo? pluginInfo = SoftphoneProcessType2PluginInfo(sofphoneProcessType);
                    if (pluginInfo == null)
                    {
                        return;
                    }
                    // The running flag is kept even when the plugin is disabled, so enabling it
                    // later can still load while the app is open.
                    UpdatePluginSoftphoneProcessState(pluginInfo.Guid, true);
                    LoadPlugin(pluginInfo);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(e, $"Exception during loading plugin of type {sofphoneProcessType}");
                    }
                }
            }
        }

        /// <summary>
        /// Clears the running flag before unloading, so an EnablePlugin call that follows cannot
        /// reload the plugin for an app that has stopped.
        /// </summary>
        internal void OnSoftphoneProcessStopped(SoftphoneProcessType sofphoneProcessType)
        {
            // Locking the entire plugin state change process in order to prevent any other activity / event until the end
            lock (pluginLifecycle)
            {
                try {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SoftphoneProcessStopped {sofphoneProcessType}");
                    }
                    PluginInfo? pluginInfo = SoftphoneProcessType2PluginInfo(sofphoneProcessType);
                    if (pluginInfo == null)
                    {
                        return;
                    }
                    UpdatePluginSoftphoneProcessState(pluginInfo.Guid, false);
                    UnloadPlugin(pluginInfo);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(e, $"Exception during unloading plugin of type {sofphoneProcessType}");
                    }
                }
            }
        }

        /// <summary>
        /// Needs both the enabled flag and the process-running flag to be set; otherwise it returns
        /// false without loading.
        /// </summary>
        private bool LoadPlugin(PluginInfo pluginInfo)
        {
            // even though this check is a duplicate of the check in the caller function, it is done again here due to an edge case
            // where the plugin is being addressed by multiple parties, e.g softphone on + toggling the authorized status
            if (!IsPluginEnabled(pluginInfo.Guid))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Plugin " + pluginInfo.Name + " cannot be loaded since it is not enabled");
                }
                return false;
            }

            // even though this check is a duplicate of the check in the caller function, it is done again here due to an edge case
            // where the plugin is being addressed by multiple parties, e.g softphone on + toggling the authorized status
            if (!IsPluginSoftphoneProcessRunning(pluginInfo.Guid))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Plugin " + pluginInfo.Name + " cannot be loaded since softphone process is not running");
                }
                return false;
            }

            // Set the plugin state as "not connected" before actual load, since the real connectivity state is determined in the plugin itself
            UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, false);
            IPlugin? plugin = pluginLoader.LoadPlugin(pluginInfo);
            if (plugin == null)
            {
                // Unable to find the plugin for registration
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Plugin " + pluginInfo.Name + " failed to load");
                }
                return false;
            }
            // After a failed Initialize the plugin is neither added to the list nor disposed, and
            // the state stays "not connected".
            if (!plugin.Initialize())
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Plugin " + pluginInfo.Name + " failed to initialize");
                }
                return false;
            }
            // The listener is registered before the plugin becomes visible through GetPlugin, so
            // callbacks raised by the first relayed request have a receiver.
            plugin.RegisterListener(this);
            AddPlugin(plugin);
            UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, true);
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Plugin " + pluginInfo.Name + " successfully loaded");
            }
            return true;
        }

        /// <summary>
        /// Fails and leaves the state unchanged when no loaded plugin matches, for example when the
        /// earlier load failed.
        /// </summary>
        private bool UnloadPlugin(PluginInfo pluginInfo)
        {
            IPlugin? plugin = FindPlugin(pluginInfo);
            if (plugin == null)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Plugin " + pluginInfo.Name + " failed to unload");
                }
                return false;
            }
            // The active device is reset while the plugin can still report it through the
            // listener; the plugin is removed from the list before it is unregistered and
            // disposed, so relayed requests no longer reach it.
            plugin.ResetActiveDevice();
            RemovePlugin(plugin);
            plugin.UnregisterListener(this);
            plugin.Dispose();

            // Set the plugin state as "not connected"
            UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, false);
            return true;
        }

        /// <summary>
        /// Each Send method does nothing when no loaded plugin has this GUID.
        /// </summary>
        public void SendSetMuteRequest(Guid pluginId, bool isMuted)
        {
            GetPlugin(pluginId)?.SendSetMuteRequest(isMuted);
        }

        public void SendAnswerCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendAnswerCallRequest(callId);
        }

        public void SendEndCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendEndCallRequest(callId);
        }

        public void SendHoldCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendHoldCallRequest(callId);
        }

        public void SendFlashRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendFlashRequest(callId);
        }

        public void SendRejectCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendRejectCallRequest(callId);
        }

        public void SendResumeCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendResumeCallRequest(callId);
        }

        public void OnPluginMute(Guid pluginId, Guid callId)
        {
            callManager?.OnCallMuted(pluginId, callId, true);
        }

        public void OnPluginUnmute(Guid pluginId, Guid callId)
        {
            callManager?.OnCallMuted(pluginId, callId, false);
        }

        public void OnPluginIncomingCall(Guid pluginId, Guid callId)
        {
            // Empty strings are sent as remoteParty, remotePhoneNumber and displayName. Plans are for the plugin to fill in these details in the backend.            
            // Empty arrays are sent as remoteUris and serverMediaStreamingInfo. Plans are for the plugin to fill in these details in the backend.
            callManager?.OnIncomingCall(pluginId, callId, string.Empty, string.Empty, serverMediaStreamingInfo:null, string.Empty, remoteUris:null);
        }

        public void OnPluginOutgoingCall(Guid pluginId, Guid callId)
        {
            // Empty string is sent as remoteParty for the same reason as OnPluginIncomingCall
            callManager?.OnOutgoingCall(pluginId, callId, remoteParty: string.Empty);
        }

        public void OnPluginAcceptCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallAccepted(pluginId, callId);
        }

        public void OnPluginEndCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallEnded(pluginId, callId);
        }

        // If the softphone client supports the "Automatically place new calls on hold" feature, this callback gets called by Teams sometimes,
        // when a call is ended since there is a new "active" call. the ongoing call gets moved to held state first, but that is not reported to lens, and the end call request is issued instead.
        // The call needs to moved to the accept popup instead, so that the user can switch to this call.
        public void OnPluginEndCallWithAcceptPopup(Guid pluginId,Guid callId)
        {
            // Passes an empty remote party, for the same reason as OnPluginIncomingCall.
            callManager?.OnEndCallAndCreateOutgoingCall(pluginId,callId, string.Empty);
        }

        public void OnPluginHoldCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallHeld(pluginId, callId);
        }

        public void OnPluginResumeCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallUnHeld(pluginId, callId);
        }

        /// <summary>
        /// Method to Publish Event to Core SoftPhone Device UI
        /// Pass DeviceName in CallEvent
        /// </summary>
        /// <param deviceName="deviceName">Selected Device Name</param>
        public void OnPluginDeviceSelected(Guid pluginId, String deviceName, String deviceGUID)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginDeviceSelected pluginId : {pluginId}, Name: {deviceName}, Guid: {deviceGUID}.");
                }

                // The null check already covers the empty case, so only names with at least one
                // character are published.
                if (deviceName != null && deviceName?.Length > 0)
                {
                    // A null device GUID is published as an empty string.
                    subscription.Publish(new ActiveDeviceSelected { PluginId = pluginId, DeviceName = deviceName?.ToString() ?? String.Empty, DeviceId = deviceGUID?.ToString() ?? String.Empty });
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("OnPluginDeviceSelected: empty / null device name");
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"OnPluginDeviceSelected() exception {ex}");
                }
            }
        }

        public void OnPluginDeviceReset(Guid pluginId, IDevice device)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginDeviceReset pluginId : {pluginId} deviceId: {device.GetId()}");
                }
                callManager?.OnActiveDeviceReset(pluginId, device);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"OnPluginDeviceReset() exception {ex}");
                }
            }
        }

        public void OnPluginDeviceActivated(Guid pluginId, IDevice device)
        {
            callManager?.SetActiveDevice(pluginId, device);
        }

        public void OnPluginStatusChanged(Guid pluginId, bool isConnected, bool isEnabled)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginStatusChanged pluginId : {pluginId}");
                }
                subscription.Publish(new PluginStatusChanged { PluginId = pluginId, IsConnected = isConnected, IsEnabled = isEnabled });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"OnPluginStatusChanged() exception {ex}");
                }
            }
        }

        public void OnPluginEndAllCalls(Guid pluginId)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginEndAllCalls pluginId : {pluginId}");
                }
                callManager?.OnPluginEndAllCalls(pluginId);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "OnPluginEndAllCalls() exception");
                }
            }
        }

        /// <summary>
        /// Only Teams may request the active device; requests from any other plugin are logged and
        /// dropped.
        /// </summary>
        public void OnPluginActiveDeviceRequested(Guid pluginId)
        {
            if (pluginId != PluginGuid.TEAMS) {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"OnPluginActiveDeviceRequested pluginId : {pluginId} is not Teams!");
                }
            } else {
                subscription.Publish(new ActiveDeviceRequested { PluginId = pluginId });
            }
        }
    }
}
