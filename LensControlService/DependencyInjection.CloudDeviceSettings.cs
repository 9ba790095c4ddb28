/*
 * Registers the cloud device settings service as a hosted service and returns the collection, so
 * calls can be chained.
 */
using LensControlService.CloudDeviceSettings;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseCloudDeviceSettings(this IServiceCollection services)
    {
        return services.AddHostedService<CloudDeviceSettingsBackgroundService>();
    }
}
