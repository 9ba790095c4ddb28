/*
 * Wires the session-monitoring chain into DI. Each piece is a singleton, so there is one native
 * window and one SystemEvents hook per container, and the hosted background service takes the
 * window and starts it.
 */
using LensControlService.SessionEventMonitor;
using LensControlService.SessionEventMonitor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SessionEventMonitor;
using SessionEventMonitor.Interfaces;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseWindowsSessionEvents(this IServiceCollection services)
        {
            return services.AddSingleton<ISessionWindow, SessionWindow>()
                .AddSingleton<ISessionEvents, SessionEventMonitor.Utils.SessionSwitchEventWrapper>()
                .AddSingleton<ISessionEventWatcher, SessionEventWatcher>()
                .AddHostedService<SessionEventsBackgroundService>();
        }
    }
}
