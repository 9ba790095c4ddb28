using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.Devices;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LensControlService;
/// <summary>
/// Extension methods for the Microsoft.Extensions.DependencyInjection
/// </summary>
public static partial class DependencyInjection
{
    /// <summary>
    /// Use Devices Services
    /// </summary>
    /// <param name="services">Services</param>
    /// <param name="configuration">Configuration</param>

    public static IServiceCollection UseDevices(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Registers the concrete ValnenexBusLibrary once and resolves IDeviceLibrary,
        // IDeviceOperations and IDeviceEvents from it by factory, so all three interfaces share
        // one library instance. Registering each interface directly against the type would make a
        // separate singleton per interface. IDeviceEnumeration wraps that same instance in a new
        // DeviceEnumerationRouter. The debouncer settings use the named options
        // "ValnenexBusLibrarySettingChangeNotification", so consumers must ask for that name
        // through IOptionsMonitor or IOptionsSnapshot. An empty or absent configuration section
        // leaves the options at their defaults rather than failing at startup.
        return services.AddSingleton<ILibraryNotificationDebouncerFactory, LibraryNotificationDebouncerFactory>()
            .Configure<ValnenexBusOptions>(configuration.GetSection("ValnenexBus"))
            .Configure<LensDeviceIdOptions>(configuration. GetSection("Lens:DeviceIdOptions"))
            .Configure<NotificationDebouncerSettings>("ValnenexBusLibrarySettingChangeNotification",
                configuration.GetSection(
                    "NotificationDebouncerSettings:ValnenexBusLibrarySettingChangeNotification"))
            .AddHostedService<DevicesBackgroundService>()
            .AddHostedService<SettingsStatusesBackgroundService>()
            .AddSingleton<ValnenexBusLibrary>()
            .AddSingleton<ISettingsMetadataCache, SettingsMetadataCache>()
            .AddSingleton<IHardwareProductDataProvider, HardwareProductDataProvider>()
            .AddSingleton<ICertificatesUtilities, CertificatesUtilities>()
            .AddSingleton<IDevicesRepository, DevicesRepository>()
            .AddSingleton<IDevicesDatabase, DevicesDatabase>()
            .AddSingleton<IWifiScanner, WifiScanner>()
            .AddSingleton<IDeviceLibrary>(s => s.GetRequiredService<ValnenexBusLibrary>())
            .AddSingleton<IDeviceOperations>(s => s.GetRequiredService<ValnenexBusLibrary>())
            .AddSingleton<IDeviceEvents>(s => s.GetRequiredService<ValnenexBusLibrary>())
            .AddSingleton<IDeviceEnumeration>(s => new DeviceEnumerationRouter(s.GetRequiredService<ValnenexBusLibrary>()));
    }
}
