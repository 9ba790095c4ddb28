/*
 * Registers the standalone DFU file watcher as a hosted service along with the helpers it and its
 * handler depend on. The impersonation, process, identity, UI-starter and file-watcher wrappers
 * are singletons shared by all consumers. The DFU handler is transient, so each resolution yields
 * a new instance.
 */
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseWUSDfuExecution(this IServiceCollection services)
    {
        return services
            .AddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>()
            .AddSingleton<IProcessServices, WindowsProcessServices>()
            .AddSingleton<IWindowsIdentity, WindowsIdentity>()
            .AddSingleton<UiAppStarter>()
            .AddSingleton<IFileSystemWatcher, Utilities.Wrappers.FileSystemWatcher>()
            .AddTransient<WUSDfuExecution.IWUSDfuHandler, WUSDfuExecution.WUSDfuHandler>()
            .AddHostedService<WUSDfuExecution.DfuMetadataWUSFilesWatcherBackgroundService>();
    }
}
