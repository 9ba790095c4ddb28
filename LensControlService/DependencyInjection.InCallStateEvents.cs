/*
 * Registers InCallStateBackgroundService as a hosted service so the host starts it, returning the
 * collection for chaining.
 */
using LensControlService.InCallStateHandling;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseInCallStateEvents(this IServiceCollection services)
    {
        return services.AddHostedService<InCallStateBackgroundService>();
    }
}
