/*
 * Registers the device settings policies background service with the host, which then starts and
 * stops it.
 */
namespace LensControlService;

using DeviceSettingsPoliciesService;
using Microsoft.Extensions.DependencyInjection;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDeviceSettingsPolicies(this IServiceCollection services)
    {
        return services.AddHostedService<DeviceSettingsPoliciesBackgroundService>();
    }
}
