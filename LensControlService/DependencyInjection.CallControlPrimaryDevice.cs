/*
 * Registers one shared repository and the hosted service that feeds it from the event bus. Both
 * then work on the same device state.
 */
using LensControlService.CallControl.PrimaryDevice;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{

    public static IServiceCollection UserCallControlPrimaryDeviceSupport(this IServiceCollection services)
    {
        return services
            .AddSingleton<IPrimaryDeviceRepository, PrimaryDeviceRepository>()
            .AddHostedService<PrimaryDeviceBackgroundService>()
            ;
    }
}
