/*
 * Binds the "Proxy" configuration section to ProxyOptions and registers ConfigurationProxyReader
 * as the singleton IProxyDetector that consumes those options; both extensions return the
 * collection for chaining.
 */
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Proxy;
using LensControlService.Proxy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseProxyOptions(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        return services.Configure<ProxyOptions>(configuration.GetSection(key: "Proxy"));
    }

    public static IServiceCollection UseConfigurationProxy(
        this IServiceCollection services)
    {
        // The singleton reads ProxyOptions once, through IOptions.Value in its constructor, so
        // later configuration changes are not picked up.
        return services.AddSingleton<IProxyDetector, ConfigurationProxyReader>();
    }
}
