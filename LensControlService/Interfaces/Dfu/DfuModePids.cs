namespace LensControlService.Interfaces.Dfu;

/// <summary>
/// Product ids that devices take while they are in firmware update mode.
/// </summary>
public static class DfuModePids
{
    public static IEnumerable<int> Cameras => GlobalConstants.DfuModePids;
}
