/*
 * Registers ConstantsOptions with the options system, bound to the Constants section of the given
 * configuration, and returns the collection so registrations can be chained.
 */
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class ConstantsOptionsExtensions
{
    public static IServiceCollection UseConstantsOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services.Configure<ConstantsOptions>(configuration.GetSection("Constants"));
    }
}
