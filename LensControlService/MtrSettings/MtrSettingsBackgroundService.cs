/*
 * Runs the settings feature as a background service that answers settings requests arriving on the
 * event bus. The constructor subscribes five blocking handlers under one subscription name.
 * ExecuteAsync initializes the app manager, then waits on the subscription until the host's
 * stopping token fires. Read requests are answered by publishing values from the settings manager.
 * Updates are applied, then followed by a status event and a fresh value event. Session logins,
 * unlocks and restart requests are forwarded to the app manager. StopAsync stops the app manager
 * before the base class cancels execution.
 */
using LensControlService.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings
{
    public class MtrSettingsBackgroundService : BackgroundService
    {
        bool isDisposed;
        private const string ServiceName = "MtrSettingsBackgroundService";

        private readonly ILogger<MtrSettingsBackgroundService> logger;
        private readonly ISubscription subscription;
        private readonly IBus eventBus;
        private readonly ISettingsManager mtrSettingsManager;
        private readonly IMtrAppManager mtrAppManager;

        private CancellationToken cancellationToken = CancellationToken.None;

        public MtrSettingsBackgroundService(ILogger<MtrSettingsBackgroundService> logger, IBus eventBus,
                                            ISettingsManager mtrSettingsManager, IMtrAppManager mtrAppManager)
        {
            this.logger = logger;
            this.eventBus = eventBus;
            this.mtrSettingsManager = mtrSettingsManager;
            this.mtrAppManager = mtrAppManager;

            // The same subscription object also serves as the publisher in each handler below.
            subscription = eventBus.Subscribe(ServiceName)
              .RegisterBlocking<MtrSettingValueRequested>(HandleMtrSettingValueRequested)
              .RegisterBlocking<MtrSettingUpdateRequested>(HandleMtrSettingUpdateRequested)
              .RegisterBlocking<MtrSettingsRequested>(HandleMtrSettingsRequested)
              .RegisterBlocking<MtrServiceRestartRequested>(HandleMtrServiceRestartRequested)
              .RegisterBlocking<SessionEvent>(HandleSessionEvent);

        }

        #region IDisposable

        /// <summary>
        /// Sealed so derived types cannot alter disposal. The subscription is released only once,
        /// but base disposal runs on every call.
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;

                if (disposing)
                {
                    subscription?.Dispose();
                }
            }

            base.Dispose();
        }
        #endregion

        private void HandleSessionEvent(SessionEvent sessionEvent)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Session event received: {event}", sessionEvent.SessionEventType.ToString());
            }

            // Only login and unlock count as a session start; other session event types are logged
            // and ignored.
            if (sessionEvent.SessionEventType == SessionEventType.Login || sessionEvent.SessionEventType == SessionEventType.Unlock)
            {
                // Session started
                mtrAppManager.SessionStarted();
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting MtrSettingsBackgroundService");
            }

            // This token also ends the subscription wait below, so execution finishes when the
            // host stops.
            cancellationToken = stoppingToken; // grab main service cancellation token
            try
            {
                // A failure here or during the wait is logged and rethrown, so the host sees the
                // service fault.
                mtrAppManager.Initialize();

                await subscription.WaitForEventsAsync(cancellationToken);

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing MtrSettingsBackgroundService");
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Executing MtrSettingsBackgroundService failed");
                }
                throw;
            }
        }

        /// <summary>
        /// The app manager is stopped first, which detaches its monitor handlers. Then
        /// base.StopAsync cancels the stopping token and waits for ExecuteAsync to end or for the
        /// ungraceful token to fire.
        /// </summary>
        public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Stopping MtrSettingsBackgroundService");
            }

            try
            {
                mtrAppManager.Stop();
                await base.StopAsync(ungracefulShutdownToken);

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Stopped MtrSettingsBackgroundService");
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Stopping MtrSettingsBackgroundService failed");
                }
                throw;
            }
        }

        #region Handle Incoming Events

        /// <summary>
        /// Publishes every registered setting in one event, each stamped with its name and
        /// read-only flag.
        /// </summary>
        private void HandleMtrSettingsRequested(MtrSettingsRequested mtrSettingsRequested)
        {
            var mtrSettingsPublisher = subscription;
            mtrSettingsPublisher.Publish(new MtrSettingsRead
            {
                Settings = mtrSettingsManager.GetMtrSettings()
            });
        }

        /// <summary>
        /// An unknown name makes GetMtrSetting throw, so no reply is published and the exception
        /// leaves the handler.
        /// </summary>
        private void HandleMtrSettingValueRequested(MtrSettingValueRequested settingRequest)
        {
            var mtrSettingsPublisher = subscription;
            mtrSettingsPublisher.Publish(new MtrSettingValueRead
            {
                Setting = mtrSettingsManager.GetMtrSetting(settingRequest.Name)
            });
        }

        /// <summary>
        /// The setter runs first, and AppSettingsChanged is reached only if the setter does not
        /// throw. A name without a setter, such as the installed version, makes
        /// ProcessMtrSettingsRequest throw, and this is reported as a failed update carrying the
        /// exception message. The current value is published afterwards whether or not the update
        /// succeeded. For a name with no getter, that read throws and the exception leaves this
        /// handler.
        /// </summary>
        private void HandleMtrSettingUpdateRequested(MtrSettingUpdateRequested settingUpdateRequested)
        {
            try
            {
                // Status carries the setter's own boolean result, so a setter that returns false
                // is reported with an empty error description.
                bool updated = mtrSettingsManager.ProcessMtrSettingsRequest(settingUpdateRequested.Name, settingUpdateRequested.Value);
                mtrAppManager.AppSettingsChanged(settingUpdateRequested.Name);

                var mtrSettingsPublisher = subscription;
                mtrSettingsPublisher.Publish(new MtrSettingUpdated
                {
                    Name = settingUpdateRequested.Name,
                    Status = updated,
                    ErrorDesc = ""
                });
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Error updating MTR setting " + settingUpdateRequested.Name);
                }
                var mtrSettingsPublisher = subscription;
                mtrSettingsPublisher.Publish(new MtrSettingUpdated
                {
                    Name = settingUpdateRequested.Name,
                    Status = false,
                    ErrorDesc = e.Message
                });
            }

            // Publish back the current value
            HandleMtrSettingValueRequested(new MtrSettingValueRequested
            {
                Name = settingUpdateRequested.Name
            });
        }

        /// <summary>
        /// Restarts the Windows service itself. Errors are logged inside RestartHPCC, and nothing
        /// is published in reply.
        /// </summary>
        private void HandleMtrServiceRestartRequested(MtrServiceRestartRequested requested)
        {
            mtrAppManager.RestartHPCC();
        }
        #endregion
    }
}
