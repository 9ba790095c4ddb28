/*
 * Registers the socket server as a hosted background service, which the host starts, plus its
 * encryption service, extending the service collection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using LensControlService.Interfaces.Encryption;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseLensServiceApiSocketServer(this IServiceCollection services)
    {
        // Returns the same collection so calls can chain; transient means each resolution creates
        // a new EncryptionService.
        return services
            .AddHostedService<LensServiceApi.SocketServer.SocketServerBackgroundService>()
            .AddTransient<IEncryptionService, LensServiceApi.Encryption.EncryptionService>()
            ;
    }

}
