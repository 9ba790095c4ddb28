// Stand-in for Windows' Bluetooth pairing (not the product's code): a device pairs when its address
// is one of BluetoothStandIn:DevicesInRange, else the pairing fails, after a moment as a radio
// would take.
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ValviFen.Data;

namespace ValviFen.StandIns;

public class StandInDevicePairing : IDevicePairingService
{
    private readonly ILogger<StandInDevicePairing> logger;
    private readonly string[] devicesInRange;

    public StandInDevicePairing(ILogger<StandInDevicePairing> logger, IConfiguration configuration)
    {
        this.logger = logger;
        devicesInRange = configuration.GetSection("BluetoothStandIn:DevicesInRange").Get<string[]>() ?? [];
    }

    public async Task<PairingResultStatus> PairAsync(string macAddress, string pairingType)
    {
        logger.LogInformation("Pairing {MacAddress} (type {PairingType})", macAddress, pairingType);
        await Task.Delay(TimeSpan.FromSeconds(1));
        var result = devicesInRange.Contains(macAddress, StringComparer.OrdinalIgnoreCase) ? PairingResultStatus.Success : PairingResultStatus.Failed;
        logger.LogInformation("Pairing {MacAddress}: {Result}", macAddress, result);
        return result;
    }
}
