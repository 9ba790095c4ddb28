/*
 * Pairs a boolean outcome with at most one optional DFU warning.
 */
using LensControlService.Utilities;

namespace LensControlService.DfuValidation
{
    public class DfuRequirementCheckResult
    {
        public bool Result { get; set; }
        public DFUWarning? Status { get; set; }
    }
}
