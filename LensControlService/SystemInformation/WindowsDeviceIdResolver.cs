using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemInformation;

/// <summary>
/// Resolves windows device id.
/// </summary>
public class WindowsDeviceIdResolver : IDeviceIdResolver
{
    private readonly ILogger<WindowsDeviceIdResolver> logger;
    private readonly ISystemDatabase systemDatabase;
    private readonly IKeyValueDatabase database;
    private readonly IInfoHelper infoHelper;
    private readonly Context clientContext;

    private string deviceId;
    private readonly object deviceIdLock;

    /// <summary>
    /// Construct instance of <see cref="WindowsDeviceIdResolver"/>.
    /// </summary>
    /// <param name="logger">Logger source.</param>
    /// <param name="systemDatabase">System database source.</param>
    /// <param name="database">Key value database source.</param>
    /// <param name="infoHelper">Helper to windows-level methods.</param>
    /// <param name="clientContextProvider"><see cref="IClientContextProvider"/>.</param>
    public WindowsDeviceIdResolver(ILogger<WindowsDeviceIdResolver> logger, ISystemDatabase systemDatabase, IKeyValueDatabase database, IInfoHelper infoHelper, IClientContextProvider clientContextProvider)
    {
        this.logger = logger;
        this.systemDatabase = systemDatabase;
        this.database = database;
        this.infoHelper = infoHelper;
        this.clientContext = clientContextProvider.Context;
        this.deviceId = string.Empty;
        this.deviceIdLock = new object();
    }

    /// <summary>
    /// The set of Ids which are known to be inoperative.
    /// </summary>
    /// <remarks>
    /// This GUID is the value returned when SMBIOS information is not found to return
    /// a valid UUID.
    /// https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-computersystemproduct
    /// </remarks>
    public static readonly List<string> InoperativeIds = new()
    {
        "FEFEFEFE-FEFE-FEFE-FEFE-FEFEFEFEFEFE",
        "03000200-0400-0500-0006-000700080009"
    };

    /// <summary>
    /// Device id.
    /// <list type="number">
    /// <item><description>From the database.</description></item>
    /// <item><description>From <see cref="IInfoHelper.GetInformationUUID"/>, the system's UUID embedded in the SMBIOS.</description></item>
    /// <item><description>From the machine GUID, a unique identifier specific to this system.</description></item>
    /// </list>
    /// </summary>
    public string DeviceId
    {
        get
        {
            // Checks once without the lock for speed, then again inside it so that concurrent
            // first calls resolve the id only once.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                lock (deviceIdLock)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("DeviceId not initialized and will now be resolved");
                    }

                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        deviceId = database.Read("DeviceId");
                    }
                    
                    if(!string.IsNullOrWhiteSpace(deviceId))
                    {
                        return deviceId;
                    }

                    // Only the session agent reads the id from the system database; other contexts
                    // go straight to the hardware UUID.
                    if (clientContext == Context.SessionAgent)
                    {
                        deviceId = systemDatabase.GetDeviceId();
                    }

                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        deviceId = infoHelper.GetInformationUUID();

                        // These UUIDs are returned by firmware without a real SMBIOS UUID and are
                        // shared by many machines, so they cannot identify a device.
                        if (InoperativeIds.Contains(deviceId))
                        {
                            if (logger.IsEnabled(LogLevel.Warning))
                            {
                                logger.LogWarning("Inoperative generated DeviceId [" + deviceId + "], so fallback to MachineGUID");
                            }

                            deviceId = systemDatabase.GetMachineGuid();
                        }

                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Generated DeviceId [" + deviceId + "] client application");
                        }
                    }
                    // Whatever id was reached, including an empty one, is written back so later
                    // starts read it from the database first.
                    database.Save("DeviceId", deviceId);
                }
            }
            return deviceId;
        }
        set => deviceId = value;
    }

    /// <summary>
    /// Resolve device id.
    /// </summary>
    /// <returns>Device id.</returns>
    public Task<string> ResolveDeviceIdAsync()
    {
        return Task.FromResult(DeviceId);
    }
}
