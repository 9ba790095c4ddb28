using LensControlService.Utilities.DeviceStructures;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// The device library as a whole: its start, version, log settings and call control requests.
/// </summary>
public interface IDeviceLibrary : IDisposable
{
    event Action<BusCallControlCommands, string> CallControlEventReceived;

    /// <summary>
    /// Starts the library and enumerates the devices; completes only when cancelled, as it runs
    /// the notification pump.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    string GetVersion();

    Log GetLoggingConfiguration();

    void SetLoggingConfiguration(string logFilePath, int logLevel);

    Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken);

    Task SendAERSEventSettingAsync(BusAERSEventSetting busAERSEventSetting, CancellationToken cancellationToken);
}
