/*
 * Creates the tray icon, then the shared context base from the injected services, and registers
 * one exit handler that stops the context base before hiding and disposing the icon. Nothing else
 * touches either field after construction.
 */
using CallControl.CallManager;
using CallControl.LcsDevices;
using CallControl.Softphones;
using LensControlService.Events;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities.Messaging;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// The tray app's message-loop context: it shows the tray icon and runs the common message
    /// handling for the service and the softphone plugins until the app exits.
    /// </summary>
    public class CallControlAppContext : ApplicationContext
    {
        /// <summary>
        /// Used both as the tray tooltip text and as the first argument to the context base.
        /// </summary>
        private const string AppName = "CallControlApp";
        private readonly CallControlContextBase contextBase;
        private readonly NotifyIcon trayIcon;

        public CallControlAppContext(
            ILogger<CallControlContextBase> logger,
            IBus eventBus,
            IMessageClient<JsonMessage> messageClient,
            ILcsDeviceRepository lcsDeviceRepository,
            ISoftphonePluginManager pluginManager,
            IAudioDeviceWatcher deviceWatcher,
            ICallManager callManager)
        {
            trayIcon = new NotifyIcon
            {
                Icon = global::CallControlApp.Properties.Resources.logo,
                Text = AppName,
                Visible = true
            };
            contextBase = new CallControlContextBase(AppName, nameof(CallControlAppContext), logger, eventBus, messageClient,
                lcsDeviceRepository, pluginManager, deviceWatcher, callManager);
            Application.ApplicationExit += (_, _) =>
            {
                contextBase.Stop();
                // Setting Visible to false takes the icon out of the notification area before
                // Dispose releases it.
                trayIcon.Visible = false;
                trayIcon.Dispose();
            };
        }
    }
}
