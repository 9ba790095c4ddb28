using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

public interface IFirmwareVersionGetter
{
    /// <summary>
    /// The tuple's string part is the version the catalog offers as available.
    /// </summary>
    public Task<(List<FirmwareInfo> availableFirmwareVersions, string versionOfProductSoftware)> GetAvailableFirmwareVersions(string lensProductId);
    /// <summary>
    /// isDirectVersionLookup defaults to false, so callers get the stepped lookup unless they ask
    /// otherwise.
    /// </summary>
    public Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion,
        bool isDirectVersionLookup = false);

    public Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId,
        string currentFirmwareVersion);
}
