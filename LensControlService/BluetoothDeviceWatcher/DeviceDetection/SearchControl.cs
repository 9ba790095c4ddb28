/*
 * Search-control values for SetupGetInfInformation, where the watchdog passes
 * INFINFO_DEFAULT_SEARCH (3) with bare INF file names.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public enum SearchControl : uint
    {
        INFINFO_INF_SPEC_IS_HINF = 0x00000001,
        INFINFO_INF_NAME_IS_ABSOLUTE = 0x00000002,
        INFINFO_DEFAULT_SEARCH = 0x00000003,
        INFINFO_REVERSE_DEFAULT_SEARCH = 0x00000004,
        INFINFO_INF_PATH_LIST_SEARCH = 0x00000005
    }
}
