/*
 * Registers the settings feature with the container. The repositories, managers, launch and
 * monitoring helpers, and the session and native helpers each become one shared instance. The
 * hosted service that drives them is added and started when the host starts.
 */
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.MtrSettings;
using LensControlService.MtrSettings.Monitor;
using LensControlService.Utilities.Database;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Wrappers.EventWatcher;
using LensControlService.Utilities.Wrappers.ObjectSearcher;
using Microsoft.Extensions.DependencyInjection;
using System.Management;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseMtrSettings(this IServiceCollection services)
        {
            return services
                .AddSingleton<IMtrSettingsRepository, MtrSettingsRepository>()
                .AddSingleton<IMtrAppManager, MtrAppManager>()
                .AddSingleton<ISettingsManager, MtrSettingsManager>()
                .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
                .AddSingleton<IAppLauncher, AppLauncher>()
                .AddSingleton<IAppMonitor, AppMonitor>()
                .AddSingleton<IMtrUserSessionHelper, MtrUserSessionHelper>()
                .AddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>()
                .AddSingleton<IWtsMethods, NativeMethods>()
                .AddSingleton<Func<string, IManagementObjectSearcher>>((string searcher) => new ManagementObjectSearcherWrapper(searcher))
                .AddSingleton<Func<ManagementEventWatcher, IManagementEventWatcher>>((ManagementEventWatcher watcher) => new ManagementEventWatcherWrapper(watcher))
                .AddHostedService<MtrSettingsBackgroundService>();
        }
    }
}
