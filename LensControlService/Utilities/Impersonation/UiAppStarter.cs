/*
 * Launches one of two companion executables from configured program directories. It does so only
 * when the service runs in the Production environment under an account whose name after the
 * backslash is SYSTEM. TryStartNotificationApp and TryStartHpPairApp each pick a directory from
 * ConstantsOptions and a fixed executable name, then hand off to TryStartApp. TryStartApp checks
 * that the file exists and delegates the launch to IProcessServices. Failures are logged instead
 * of thrown, so callers see no exception from these methods.
 */
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.Impersonation
{
    public class UiAppStarter
    {
        private const string NotificationAppExecutable = "ValnenexLensControlServiceNotifications.exe";
        private const string HpPairAppExecutable = "ValviFen.exe";
        
        private readonly ILogger<UiAppStarter> logger;
        private readonly IEnvironmentProvider environmentProvider;
        private readonly IWindowsIdentity windowsIdentity;
        private readonly IFileSystem fileSystem;
        private readonly IProcessServices processServices;
        private readonly ConstantsOptions constantsOptions;        
        public UiAppStarter(ILogger<UiAppStarter> logger,IOptions<ConstantsOptions> constantsOptions, IEnvironmentProvider environmentProvider, IWindowsIdentity windowsIdentity, IFileSystem fileSystem, IProcessServices processServices)
        {
            this.logger = logger;
            this.constantsOptions = constantsOptions.Value;
            this.environmentProvider = environmentProvider;
            this.windowsIdentity = windowsIdentity;
            this.fileSystem = fileSystem;
            this.processServices = processServices;
            
        }
        public void TryStartNotificationApp()
        {
            var notificationsAppWorkingDir = constantsOptions.ProgramFilesValnenexNotificationsPath;
            var app = NotificationAppExecutable;

            TryStartApp(notificationsAppWorkingDir, app, Array.Empty<string>());
        }

        public void TryStartHpPairApp(string[] parameter)
        {
            var notificationsAppWorkingDir = constantsOptions.ProgramFilesValnenexHpPairPath;
            var app = HpPairAppExecutable;

            TryStartApp(notificationsAppWorkingDir, app, parameter);
        }

        private void TryStartApp(string notificationsAppWorkingDir, string app, string[] parameter)
        {
            var userName = string.Empty;
            try
            {
                // Outside Production the method does nothing and logs nothing.
                if (environmentProvider.Application == Environments.Production)
                {
                    userName = windowsIdentity.GetCurrentName;
                    // Takes the text after the first backslash, so NT AUTHORITY\SYSTEM yields
                    // SYSTEM; a name with no backslash makes index 1 throw
                    // IndexOutOfRangeException, which the catch below logs.
                    var domain = userName.Split("\\")[1];

                    // Any other account, for example an interactive user, makes the method return
                    // silently without logging.
                    if (!string.Equals(domain, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                        return;

                    var executableFullName = Path.Combine(notificationsAppWorkingDir, app);

                    if (!fileSystem.FileExists(executableFullName))
                    {
                        logger.LogError("Failed to start app since path does not exist " + executableFullName);
                        return;
                    }

                    var args = new StartProcessAsCurrentUserArgs { ProcessCommandLine = executableFullName, Parameters = parameter };
                    // The result is whatever StartProcessAsCurrentUser returns, and it is logged
                    // with the path.
                    var result = processServices.StartProcessAsCurrentUser(args);

                    logger.LogInformation($"App started from path {executableFullName} with status {result}");
                }
            }
            catch (Exception ex)
            {
                // The IsEnabled check avoids building the interpolated message, which contains the
                // full exception text, when error logging is off.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Error while starting {app} UI app, current domain userName: {userName}, ex: {ex}");
                }
            }
        }
    }
}
