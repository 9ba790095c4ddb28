using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Per-execution state for a single DFU run; every member starts non-null, with empty paths
    /// until they are filled in.
    /// </summary>
    public class DfuData
    {
        public ScheduleDfuRequested Request { get; set; } = new ScheduleDfuRequested();
        public DeviceData DeviceData { get; set; } = new DeviceData();
        public DfuStatusChanged StatusChange { get; set; } = new DfuStatusChanged();
        /// <summary>
        /// A new source per instance, which the owner of this object must dispose.
        /// </summary>
        public CancellationTokenSource Cancellation { get; set; } = new CancellationTokenSource();
        public bool RecoveryMode { get; set; }
        /// <summary>
        /// Full path or resource path of the the downloaded Dfu packaged(.zip file)
        /// </summary>
        public string FirmwarePath { get; set; } = string.Empty;
        /// <summary>
        /// Full path of the Dfu executor
        /// </summary>
        public string ExecutorPath { get; set; } = string.Empty;
        public string LanguageId { get; set; } = string.Empty;
    }
}
