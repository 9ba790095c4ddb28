using AuthProvider;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection {
    /// <summary>
    ///     Adds the auth provider to the service collection.
    /// </summary>
    public static IServiceCollection UseAuthCache(this IServiceCollection services) {
        return services.AddHostedService<AuthProviderBackgroundService>();
    }
}
