/*
 * Holds a dock's 280 variant display name and the pids of its 180 and 280 variants.
 */
namespace LensControlService.Devices.Helpers;

public static class DevicesConsts
{
    public const string G6HendrixxDock280VariantDeviceName = "IXVEVO Thunderbolt 4 Ultra 280W G6 Dock";
    public const int G6HendrixxDock180VariantPid = 951;
    public const int G6HendrixxDock280VariantPid = 5047;
}
