/*
 * Wires up the system-information services for one platform: the service that starts calls either
 * the Windows or the macOS method, not both. Each method registers its helpers as singletons, so
 * each container shares one instance of each. The hosted SystemInformationBackgroundService is
 * added last. The macOS set also registers the CoreFoundation interop that MacInfoHelper takes in
 * its constructor, along with the legacy repository. Both methods return the same collection so
 * the calls can be chained.
 */
using LensControlService.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Networking;
using LensControlService.Interfaces.Database;
using LensControlService.SystemInformation;
using LensControlService.Utilities.MacLegacyDatabase;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseWindowsSystemInformation(this IServiceCollection services)
        {
            services.AddSingleton<INetwork, WindowsNetwork>();
            services.AddSingleton<INetworkInterfaceDataProvider, NetworkInterfaceDataProvider>();
            services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
            services.AddSingleton<IInfoHelper, WindowsInfoHelper>();
            services.AddSingleton<IDeviceIdResolver, WindowsDeviceIdResolver>();
            services.AddSingleton<ISystemInformation, WindowsSystemInformation>();
            services.AddHostedService<SystemInformationBackgroundService>();

            return services;
        }

        public static IServiceCollection UseMacSystemInformation(this IServiceCollection services)
        {
            services.AddSingleton<INetwork, MacNetwork>();
            services.AddSingleton<INetworkInterfaceDataProvider, NetworkInterfaceDataProvider>();
            services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
            // MacInfoHelper's constructor asks for this interop, so it must be registered wherever
            // MacInfoHelper is used.
            services.AddSingleton<IMacOSCoreFoundationInterop, MacOSCoreFoundationInterop>();
            services.AddSingleton<IMacLegacyRepository, MacLegacyRepository>();
            services.AddSingleton<IInfoHelper, MacInfoHelper>();
            services.AddSingleton<IDeviceIdResolver, MacDeviceIdResolver>();
            services.AddSingleton<ISystemInformation, MacSystemInformation>();
            services.AddHostedService<SystemInformationBackgroundService>();

            return services;
        }
    }
}
