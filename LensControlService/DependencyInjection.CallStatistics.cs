/*
 * Registers the call-statistics background service as a hosted service and returns the same
 * collection so that further registrations can be chained.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.LensMessaging.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseCallStatistics(this IServiceCollection services)
    {
        services.AddHostedService<CallStatisticsBackgroundService>();
        return services;
    }
}
