/*
 * Registers the firmware update policy background service with the host, which then starts and
 * stops it with the application.
 */
using Microsoft.Extensions.DependencyInjection;
using LensControlService.DevicePolicies;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDevicePolicies(
        this IServiceCollection services)
    {
        return services
            .AddHostedService<DeviceFirmwareUpdatePolicyBackgroundService>();
    }
}
