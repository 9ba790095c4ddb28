using LensControlService.DfuValidation;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Registers the checks that tell clients whether a device's firmware can be updated, and the
    /// battery watch they wait for.
    /// </summary>
    public static IServiceCollection UseDfuValidation(this IServiceCollection services)
    {
        return services
            .AddSingleton<IDfuAvailabilityWarningsProcessor, DfuAvailabilityWarningsProcessor>()
            .AddSingleton<ITaskHelper, TaskHelper>()
            .AddHostedService<DfuBatteryBackgroundService>()
            .AddHostedService<DfuAvailabilityBackgroundService>();
    }
}
