/*
 * Registers the system-event services. UseSystemEvents adds the background service, which needs an
 * IPowerEventWatcher, so one of the platform methods must also be called.
 */
using LensControlService.SystemEventMonitor;
using Microsoft.Extensions.DependencyInjection;
using SystemEventMonitor;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseWindowsSystemEvents(this IServiceCollection services)
    {
        // WindowsPowerEventWatcher takes ISystemEvents in its constructor, so both are registered
        // together here.
        return services
            .AddSingleton<IPowerEventWatcher, WindowsPowerEventWatcher>()
            .AddSingleton<ISystemEvents, WindowsSystemEventsWrapper>();
    }

    public static IServiceCollection UseMacSystemEvents(this IServiceCollection services)
    {
        return services
            .AddSingleton<IPowerEventWatcher, MacPowerEventWatcher>();
    }

    public static IServiceCollection UseSystemEvents(this IServiceCollection services)
    {
        return services
            .AddHostedService<SystemEventsBackgroundService>()
            .AddSingleton<INetworkChangeEvents, NetworkChangeEventsWrapper>();
    }
}
