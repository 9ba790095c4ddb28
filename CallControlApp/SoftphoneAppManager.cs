using CallControl.CallControlApp;
using CallControl.CallControlProvider;
using CallControl.PluginLoader;
using CallControlApp.Events;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// Implementation of ISoftphoneRequestDispatcher, IPluginListener, ISoftphonePluginManager
    /// </summary>
    public class SoftphoneAppManager : ISoftphonePluginManager, ISoftphoneRequestDispatcher, IPluginListener
    {
        #region implementation
        private readonly ICallManager callManager;
        private readonly IPluginLoader pluginLoader;
        private readonly List<IPlugin> pluginList;
        private readonly ILogger<SoftphoneAppManager> logger;
        private readonly LensControlService.Events.ISubscription subscription;

        /// <summary>
        /// Order matters: the subscription must exist before plugins load, since a plugin can raise
        /// device or status events once its listener is registered.
        /// </summary>
        public SoftphoneAppManager(
            LensControlService.Events.IBus eventBus,
            ILogger<SoftphoneAppManager> logger,
            ICallManager callManager,
            IPluginLoader pluginLoader)
        {
            this.logger = logger;
            this.callManager = callManager;
            this.pluginLoader = pluginLoader;

            // Subscribe events from LensControlService.Events module
            subscription = eventBus.Subscribe("SoftphoneAppManager");

            // Register as softphone request listener
            this.callManager.RegisterSoftphoneRequestListener(this);

            // Load plugins
            pluginList = LoadPluginList(this.pluginLoader);
        }

        // User has selected a new active audio device for the specified plugin
        public bool SetActiveDevice(IDevice dev, Guid pluginId)
        {
            // Returns false both when no plugin has this id and when the plugin rejects the
            // device.
            return GetPlugin(pluginId)?.SetActiveDevice(dev) ?? false;
        }

        // No active audio device for the specified plugin
        public void ResetActiveDevice(Guid pluginId)
        {
            var plugin = GetPlugin(pluginId);
            // An unknown plugin id is silently ignored.
            plugin?.ResetActiveDevice();
        }

        // User has enable / disable for the specified plugin
        public bool EnablePlugin(Guid pluginId, bool isEnable)
        {
            // False means either an unknown id or the plugin refused the change.
            return GetPlugin(pluginId)?.Enable(isEnable) ?? false;
        }

        // Build plugin description list
        public ICollection<PluginDescription> GetPluginDescriptionList()
        {
            // Each call queries every plugin afresh, so the snapshot reflects current connection,
            // enable and active device state.
            var pluginDescriptionList = new List<PluginDescription>();
            foreach (var plugin in pluginList)
            {
                // These two locals are not used by the description below.
                var device = plugin.GetName();
                var version = plugin.GetVersion();
                pluginDescriptionList.Add(
                    new PluginDescription
                    {
                        Id = plugin.GetId(),
                        Name = plugin.GetName(),
                        Version = plugin.GetVersion(),
                        ActiveDeviceName = plugin.GetActiveDeviceName(),
                        IsConnected = plugin.IsConnected(),
                        IsEnabled = plugin.IsEnabled()
                    });
            }
            return pluginDescriptionList;
        }

        // Get plugin instance for plugin ID
        public IPlugin? GetPlugin(Guid id)
        {
            // Returns null when no plugin matches; with duplicate ids only the first loaded one is
            // found.
            var result = pluginList.Find(item => item.GetId() == id);
            return result;
        }

        // CallControl consumer calls GetPluginList to obtain IPlugin instances that are loaded.
        public ICollection<IPlugin> GetPluginList()
        {
            // Returns the live internal list, not a copy; callers that modify it change which
            // plugins receive requests.
            return pluginList;
        }

        /// <summary>
        /// Only plugins whose Initialize succeeds are registered and kept; a failed or absent
        /// plugin leaves the list empty, and every Send method then does nothing.
        /// </summary>
        private List<IPlugin> LoadPluginList(IPluginLoader loader)
        {
            var pluginList = new List<IPlugin>();

            // Load Zoom plugin
            var ZoomPlugin = loader.LoadZoomPlugin();
            if (ZoomPlugin != null)
            {
                var isSuccess = ZoomPlugin.Initialize();
                if (isSuccess)
                {   // enabled/loaded plugin only
                    // The listener is attached only after a successful Initialize, so a failed
                    // plugin never reports events here.
                    ZoomPlugin.RegisterListener(this);
                    pluginList.Add(ZoomPlugin);
                }
            }
            return pluginList;
        }

        // Send SetMute request to plugins
        public void SendSetMuteRequest(bool isMuted)
        {
            // Every loaded plugin gets the request; there is no per-plugin targeting, and an
            // exception from one plugin stops delivery to the rest.
            foreach (var plugin in pluginList)
            {
                plugin.SendSetMuteRequest(isMuted);
            }
        }

        // Send AnswerCall request to plugins
        public void SendAnswerCallRequest(Guid callId)
        {
            // The same call id goes to every plugin, so each plugin must ignore ids it does not
            // own.
            foreach (var plugin in pluginList)
            {
                plugin.SendAnswerCallRequest(callId);
            }
        }

        // Send EndCall request to plugins
        public void SendEndCallRequest(Guid callId)
        {
            foreach (var plugin in pluginList)
            {
                plugin.SendEndCallRequest(callId);
            }
        }
        // Send HoldCall request to plugins
        public void SendHoldCallRequest(Guid callId)
        {
            foreach (var plugin in pluginList)
            {
                plugin.SendHoldCallRequest(callId);
            }
        }

        // Send flash to plugins
        public void SendFlashRequest(Guid callId)
        {
            foreach (var plugin in pluginList)
            {
                plugin.SendFlashRequest(callId);
            }
        }

        // Send reject call to plugins
        public void SendRejectCallRequest(Guid callId)
        {
            foreach (var plugin in pluginList)
            {
                plugin.SendRejectCallRequest(callId);
            }
        }

        // Send resume call to plugins
        public void SendResumeCallRequest(Guid callId)
        {
            foreach (var plugin in pluginList)
            {
                plugin.SendResumeCallRequest(callId);
            }
        }


        /*
         * IPluginListener
         * SoftphoneAppManager implements IPluginListener to get plugin events.
         * The IPluginListener implementation dispatches events to the call manager.
         */
        // Microphone muted from phone
        public void OnPluginMute(Guid pluginId, Guid callId)
        {
            // The plugin id is dropped; the call manager sees only the call id.
            this.callManager?.OnCallMuted(callId, true);
        }
        // Microphone unmuted from phone
        public void OnPluginUnmute(Guid pluginId, Guid callId)
        {
            this.callManager?.OnCallMuted(callId, false);
        }
        // Called when an incoming call is signalled
        public void OnPluginIncomingCall(Guid pluginId, Guid callId)
        {
            // The plugin supplies no contact data, so name, number and details are empty and the
            // image and ringtone are null.
            this.callManager?.OnIncomingCall(callId, "", "", null, "", null);
        }
        // Called when an outgoing call is made
        public void OnPluginOutgoingCall(Guid pluginId, Guid callId)
        {
            this.callManager?.OnOutgoingCall(callId, "");
        }
        // Called when the call has been accepted by the user in case of the incoming call
        public void OnPluginAcceptCall(Guid pluginId, Guid callId)
        {
            this.callManager?.OnCallAccepted(callId);
        }
        // Called when an outgoing or incoming call has ended.
        public void OnPluginEndCall(Guid pluginId, Guid callId)
        {
            this.callManager?.OnCallEnded(callId);
        }
        // Called when the current call ends and an outgoing call is created
        public void OnPluginEndCallWithAcceptPopup(Guid pluginId, Guid callId)
        {
            // The new outgoing call reuses the same call id and has no contact name.
            this.callManager?.OnEndCallAndCreateOutgoingCall(callId, "");
        }
        // Called when the user hold the current call
        public void OnPluginHoldCall(Guid pluginId, Guid callId)
        {
            this.callManager?.OnCallHeld(callId);
        }
        // Called when the user resumes the current call
        public void OnPluginResumeCall(Guid pluginId, Guid callId)
        {
            this.callManager?.OnCallUnHeld(callId);
        }
        // OnPluginDeviceSelected() is called when the user changes the device via
        //  the UC application window
        public void OnPluginDeviceSelected(Guid pluginId, string deviceName, string deviceGUID)
        {
            // Exceptions are logged and swallowed so a failing publish never propagates back into
            // the plugin's callback.
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginDeviceSelected pluginId : {pluginId}, Name: {deviceName}, Guid: {deviceGUID}.");
                }
                // An empty or null name publishes nothing; the device id is not checked and may be
                // empty.
                if (null != deviceName && deviceName.Length > 0)
                {
                    subscription.Publish(
                       new ActiveDeviceSelected()
                       {
                           PluginId = pluginId,
                           DeviceName = $"{deviceName}",
                           DeviceId = $"{deviceGUID}"
                       });
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"OnPluginDeviceSelected: empty / null device name");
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

        // OnPluginDeviceReset() is called when the device is reset by outside of the UC controls
        public void OnPluginDeviceReset(Guid pluginId)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginDeviceReset pluginId : {pluginId}");
                }

                // The plugin id is not passed on, so a reset from any plugin resets the single
                // active device in the call manager.
                this.callManager?.OnActiveDeviceReset();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"OnPluginDeviceReset() exception {ex}");
                }
            }
        }
        /// <summary>
        /// Forwards connection and enable changes to the event bus; unlike the device handlers it
        /// never touches the call manager.
        /// </summary>
        public void OnPluginStatusChanged(Guid pluginId, bool isConnected, bool isEnabled)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnPluginStatusChanged pluginId : {pluginId}");
                }

                subscription.Publish(
                   new PluginStatusChanged()
                   {
                       PluginId = pluginId,
                       IsConnected = isConnected,
                       IsEnabled = isEnabled
                   });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"OnPluginStatusChanged() exception {ex}");
                }
            }
        }
        #endregion implementation
    }
}
