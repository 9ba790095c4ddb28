/*
 * Registers ConcurrentBus as the single IBus instance shared across the whole container, through
 * an IServiceCollection extension.
 */
using LensControlService.Events.Implementation;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseEvents(this IServiceCollection services)
    {
        return services.AddSingleton<Events.IBus, ConcurrentBus>();
    }
}
