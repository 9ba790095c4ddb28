/*
 * Keeps the camera-control plugin app running or stopped to match the stored camera-control
 * setting, but only while the console-control Windows service is absent. Initialize builds the
 * app's launch details from the stored install path and hands them to the app monitor. After that,
 * session starts, setting changes and app-stop events each check for the service again and call
 * StartStopHpccApp, which starts or stops the app from the current setting. The monitor's start
 * and stop events are subscribed in the constructor and detached in Stop. RestartHPCC acts on the
 * Windows service itself rather than on the app.
 */
using LensControlService.MtrSettings.Monitor;
using LensControlService.Utilities.Wrappers.ObjectSearcher;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;

namespace LensControlService.MtrSettings
{
    public class MtrAppManager : IMtrAppManager
    {
        /// <summary>
        /// Service name used both by the WMI lookup and by the service-controller restart.
        /// </summary>
        private const string HPCC_SERVICE_NAME = "IXVEVO.ConsoleControl.Svc";

        private readonly ILogger<MtrAppManager> logger;
        private readonly IAppMonitor appMonitor;
        private readonly IMtrSettingsRepository mtrSettingsRepository;
        private readonly Func<string, IManagementObjectSearcher> searcherFactory;

        public MtrAppManager(ILogger<MtrAppManager> logger,
                              IAppMonitor appMonitor,
                              IMtrSettingsRepository mtrSettingsRepository,
                              Func<string, IManagementObjectSearcher> searcherFactory)
        {
            this.logger = logger;
            this.appMonitor = appMonitor;
            this.mtrSettingsRepository = mtrSettingsRepository;
            this.searcherFactory = searcherFactory;
            // Handlers are attached as soon as the singleton is built, before Initialize runs.
            appMonitor.EvtAppStarted += AppMonitor_EvtAppStarted;
            appMonitor.EvtAppStopped += AppMonitor_EvtAppStopped;
        }

        /// <summary>
        /// Asks WMI for a Win32_Service row with the service's name, and a returned row counts as
        /// installed. Any query failure leaves the result false, so a failing WMI query is treated
        /// as not installed.
        /// </summary>
        private bool IsHpccInstalled()
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("IsHpccInstalled()");
            }

            bool isInstalled = false;
            try
            {
                string query = "SELECT * FROM Win32_Service WHERE Name = '" + HPCC_SERVICE_NAME + "'";
                using var searcher = searcherFactory(query);
                using var service = searcher.Get()?.FirstOrDefault();
                isInstalled = service is not null;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogInformation("IsHpccInstalled() Exception: {ex}", ex);
                }
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("IsHpccInstalled(): {installed}", isInstalled);
            }

            return isInstalled;
        }

        /// <summary>
        /// When a monitored app exits while camera control is enabled and the service is absent,
        /// the app is started again. With the setting off, nothing is relaunched.
        /// </summary>
        private void AppMonitor_EvtAppStopped(AppDetails appDetails)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("App Stopped: " + appDetails.FileName);
            }

            if (mtrSettingsRepository.GetCameraControlEnabled() && !IsHpccInstalled())
            {
                StartStopHpccApp();
            }
        }

        private void AppMonitor_EvtAppStarted(AppDetails appDetails)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("App Started: " + appDetails.FileName);
            }
        }

        public void Initialize()
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Initialize()");
            }

            // A null result means no install path is stored, and then nothing is monitored or
            // launched at all.
            var appDetails = GetHpccAppDetails();
            if (appDetails != null)
            {
                appMonitor.Initialize([appDetails]);
                // Monitoring starts only when the service is absent, so app-stop events drive the
                // relaunch logic only in that mode.
                if (!IsHpccInstalled())
                {
                    appMonitor.StartMonitoring();
                    StartStopHpccApp();
                }
            }
        }

        public void SessionStarted()
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("SessionStarted()");
            }

            if (!IsHpccInstalled())
            {
                StartStopHpccApp();
            }
        }

        public void AppSettingsChanged(string settingName)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("AppSettingsChanged(): {app}", settingName);
            }

            // Like SessionStarted, this checks IsHpccInstalled, so it does nothing when the
            // service is installed.
            if (settingName == MtrSettingsConstants.SettingCameraControl && !IsHpccInstalled())
            {
                StartStopHpccApp();
            }
        }

        /// <summary>
        /// Handlers are detached before the monitor is stopped, so no monitor event reaches this
        /// manager once shutdown has begun.
        /// </summary>
        public void Stop()
        {
            appMonitor.EvtAppStarted -= AppMonitor_EvtAppStarted;
            appMonitor.EvtAppStopped -= AppMonitor_EvtAppStopped;
            appMonitor.Stop();
        }

        /// <summary>
        /// Reads the setting fresh on each call. True asks the monitor to start its applications,
        /// and false asks it to stop the plugin executable by file name.
        /// </summary>
        private void StartStopHpccApp()
        {
            if (mtrSettingsRepository.GetCameraControlEnabled())
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Setting HPCC Plugin enabled, starting app...");
                }
                appMonitor.StartApplications();
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Setting HPCC Plugin disabled, stopping app...");
                }
                appMonitor.StopApplication(MtrSettingsConstants.HPCCExecutableName);
            }

        }

        /// <summary>
        /// The working directory is the folder of the stored install path; for example, a stored
        /// path of C:\Apps\Plugin\tool.exe gives C:\Apps\Plugin. The app is flagged to start on
        /// kiosk and to run as a single instance.
        /// </summary>
        private AppDetails? GetHpccAppDetails()
        {

            string? installPath = mtrSettingsRepository.GetCameraControlInstallPath();
            if (installPath != null)
            {
                return new AppDetails
                {
                    FileName = MtrSettingsConstants.HPCCExecutableName,
                    FileLocation = Path.GetDirectoryName(installPath),
                    Arguments = "-teams",
                    Manufacturer = "IXVEVO Inc.",
                    StartMode = ApplicationStartMode.OnKiosk | ApplicationStartMode.SingleInstance
                };
            }

            return null;
        }

        /// <summary>
        /// Stops the service and waits up to 10 seconds for Stopped, then starts it and waits up to
        /// 10 seconds for Running. An exception at any of these steps is logged and ends the
        /// restart there. A missing service or a failed service enumeration is only logged.
        /// </summary>
        public void RestartHPCC()
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Restarting the HPCC Service.");
            }

            try
            {
                // Use System.ServiceProcess.ServiceController to restart the service
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == HPCC_SERVICE_NAME);
                if (service != null)
                {
                    try
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    catch (Exception e2)
                    {
                        logger.LogError(e2, "Failed to restart HPCC service");
                    }
                }
                else
                {
                    logger.LogError("HPCC service not found");
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Unable to query services");
            }
        }
    }
}
