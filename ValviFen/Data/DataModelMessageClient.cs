using System;
using LensControlService.JsonMessageClient;
using Microsoft.Extensions.Logging;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using ValviFen.Shared;
using LensControlService.Utilities.Messaging;
using ValviFen.Resources;

namespace ValviFen.Data
{
    public class DataModelMessageClient
    {
        private readonly DataModel model;
        private readonly IMessageClient<JsonMessage> messageClient;
        private bool appRegistered = false;
        private readonly double timeForAppToRegisterInSeconds;

        // This prefix is used to uniquely identify ValviFen app for LCS. It is combined with the
        // device MAC address and device ID and registered to the list of clients as 
        // ValviFen_<MacAddress>_<DeviceID>
        private const string HpPairRegistrationAppPrefix = "ValviFen";

        public ILogger<DataModelMessageClient> Logger { get; }
        public IResourcesManager ResourcesManager { get; }
        public IAppLifetimeManager AppLifetimeManager { get; }

        /// <summary>
        /// This method returns name that the ValviFen app will be registered under with 
        /// LCS.
        /// </summary>
        /// <param name="macAddress">MAC Address of the bluetooth device</param>
        /// <param name="deviceId">Device unique ID for device</param>
        /// <returns>Name that app will be registered under with LCS.</returns>
        private static string PrepareHpPairName(string macAddress, string deviceId)
        {
            // Generates name as ValviFen_<MacAddress>_<DeviceID>
            return HpPairRegistrationAppPrefix + "_" + macAddress + "_" + deviceId;
        }

        public DataModelMessageClient(DataModel model, IMessageClient<JsonMessage> messageClient, ILogger<DataModelMessageClient> logger, IResourcesManager resourcesManager,
            IAppLifetimeManager appLifetimeManager, IConfiguration config)
        {
            this.model = model;
            this.messageClient = messageClient;
            Logger = logger;
            ResourcesManager = resourcesManager;
            AppLifetimeManager = appLifetimeManager;
            // A missing config key yields 0, making the registration check run right after
            // sending.
            timeForAppToRegisterInSeconds = config.GetValue<double>(nameof(timeForAppToRegisterInSeconds));
        }

        public void InitializeCommunicationToLCS()
        {
            // Automatic reconnect is off because a lost connection ends the app in the
            // Disconnected handler.
            messageClient.ReconnectAutomatically = false;
            // The handler is async void; an exception thrown after the await is not observed by
            // the caller.
            messageClient.Connected += async () =>
            {
                model.Updated();

                // It constructs client name as ValviFen_<MacAddress>_<DeviceID> from device MAC and ID
                var hpPairName = PrepareHpPairName(model.Device.MacAddress, model.Device.DeviceId);

                RegisterClient registerClientMessage = new RegisterClient
                {
                    Name = hpPairName
                };
                // Subscribing before Send ensures the ClientRegistered reply is routed to the
                // registered handler.
                registerClientMessage.SubscribeTo<ClientRegistered>();
                messageClient.Send(registerClientMessage);
                // Waits the configured timeout, then exits unless ClientRegistered arrived; with 5
                // seconds configured the app closes 5 seconds after connecting if no reply came.
                await Task.Delay(TimeSpan.FromSeconds(timeForAppToRegisterInSeconds));
                CloseAppIfUnregistered();
            };
            messageClient.Disconnected += () =>
            {
                Logger.LogError("Connection to LCS lost, closing app");
                // The UI is notified before the Device is reset, so the render sees the old device
                // data.
                model.Updated();
                model.ServiceDisconnectedEventHandler();
                AppLifetimeManager.ExitApp();
            };

            // Handlers are registered before Start so no early message is missed.
            messageClient.RegisterMessageHandler<ClientRegistered>(HandleClientRegistered);
            messageClient.Start();
        }

        private void HandleClientRegistered(ClientRegistered appRegistered)
        {
            // Only set, never cleared, so a later reconnect would not re-check registration.
            this.appRegistered = true;
            Logger.LogInformation("App Registered Successfully");
        }

        private void CloseAppIfUnregistered()
        {
            if (!appRegistered)
            {
                Logger.LogError("Application cannot register, closing app");
                AppLifetimeManager.ExitApp();
            }
        }
    }
}
