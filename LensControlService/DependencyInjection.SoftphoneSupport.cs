/*
 * Registers the softphone registry as one shared instance, and the background service that
 * connects it to the event bus as a hosted service.
 */
using LensControlService.CallControl.Softphone;
using LensControlService.CallControl.Softphone.Registry;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseSoftphoneSupport(this IServiceCollection services)
    {
        services.AddSingleton<ISoftphoneRegistry, SoftphoneRegistry>();
        return services.AddHostedService<SoftphoneBackgroundService>();
    }
}
