/*
 * Init-only snapshot of a stepped DFU run: device, status, update type, language flag, and
 * versions to step through.
 */
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;

using System.Collections.Generic;

namespace LensControlService.DfuExecution
{
    public record SteppedDfuExecutionState
    {
        /// <summary>
        /// Defaults avoid null members; a with copy still shares the same list.
        /// </summary>
        public SteppedDfuExecutionState()
        {
            DeviceId = string.Empty;
            DFUStatus = new DfuStatusChanged();
            SteppedVersionsList = new List<string>();
        }

        public string DeviceId { get; init; }

        public DfuStatusChanged DFUStatus { get; init; }

        public DfuExecutionType DfuType { get; init; }
        public bool IsLanguageUpdate { get; init; }

        public List<string> SteppedVersionsList { get; init; }
    }
}
