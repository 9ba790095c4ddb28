/*
 * Holds hardware details as strings, numeric ones included, each init-only and defaulting to empty
 * rather than null.
 */
namespace LensControlService.SystemInformation
{
    public class HwInfoData
    {
        public string Manufacturer { get; init; } = string.Empty;

        public string Architecture { get; init; } = string.Empty;

        public string TotalMemoryMb { get; init; } = string.Empty;

        public string CpuCount { get; init; } = string.Empty;

        public string CpuSpeedGhz { get; init; } = string.Empty;

        public string CpuClass { get;  init; } = string.Empty;
    }
}
