using LensControlService.BluetoothDeviceWatcher;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Database;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    /// <summary>
    /// Extension Method to add services to the dependency injection container.
    /// </summary>
    public static partial class DependencyInjection
    {
        /// <summary>
        /// Adds services to the dependency injection container.
        /// </summary>
        /// <param name="services"> The service collection to add the services to. </param>
        /// <returns> The service collection with the added services. </returns>
        public static IServiceCollection UseBluetoothDeviceWatcher(this IServiceCollection services)
        {
            // Everything is a singleton, so the hosted service and the driver listener share one
            // interop, file system and trace logger instance for the life of the process.
            return services
                .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
                .AddSingleton<IManagementEventWatcherFactory, WrappedManagementEventWatcherFactory>()
                .AddSingleton<IOverlappedWrapper, OverlappedWrapper>() 
                .AddSingleton<IInterop, Interop>()
                .AddSingleton<IFileSystem, FileSystem>()
                .AddSingleton<IEtlLogger, HpPairEtlLogger>()
                .AddSingleton<IFilterDriverNotificationListener, FilterDriverNotificationListener>()
                .AddSingleton<ILowerFiltersSettingWatchdog, LowerFiltersSettingWatchdog>()
                .AddHostedService<BluetoothDeviceWatcher.BluetoothDeviceWatcherBackgroundService>();
        }
    }
}
