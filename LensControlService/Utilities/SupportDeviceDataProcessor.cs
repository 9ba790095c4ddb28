/*
 * Works out a device's support state for the Windows desktop client from its launch and
 * end-of-life dates and that client's support entry, and returns the state with the entry's
 * version.
 */
namespace LensControlService.Utilities;

public static class SupportDeviceDataProcessor
{
    public static SupportData Process(HardwareModel hardwareModel, string lensDesktopProductVersion)
    {
        var lensDesktopSupportEntry = hardwareModel
            .SupportedByClients?
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Version) && x.ProductId == "lens-desktop-windows");

        // Arms are tried in order, so a device with no dates and no entry counts as Released
        // before the Prerelease arm can claim it.
        var state = hardwareModel switch
        {
            {
                LaunchDate: null,
                EndOfLifeDate: null,
            } when lensDesktopSupportEntry == null => DeviceSupportState.Released,

            {
                LaunchDate: var launchDate
            } when launchDate == null || launchDate.Value.Date > DateTime.UtcNow.Date || lensDesktopSupportEntry == null => DeviceSupportState.Prerelease,

            { EndOfLifeDate: not null and var endOfLifeDate }
                when endOfLifeDate <= DateTime.UtcNow => DeviceSupportState.EndOfLife,

            _ when VersionsHelper.Compare(lensDesktopProductVersion, lensDesktopSupportEntry!.Version) == -1 => DeviceSupportState.ReleasedUpdateRequired,

            _ => DeviceSupportState.Released
        };

        return new SupportData
        {
            Version = lensDesktopSupportEntry?.Version ?? string.Empty,
            State = state
        };
    }
}
