using LensControlService.Utilities;

namespace ValviFen.Data
{
    /// <summary>
    /// Pairs the device with this machine over Bluetooth; the host supplies it.
    /// </summary>
    public interface IDevicePairingService
    {
        Task<PairingResultStatus> PairAsync(string macAddress, string pairingType);
    }
}
