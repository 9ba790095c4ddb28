/*
 * Pairs an overall boolean outcome with the sequence of DFU warnings gathered for it.
 */
using System.Collections.Generic;
using LensControlService.Utilities;

namespace LensControlService.DfuValidation
{
    public class DfuRequirementCheckFinalResult
    {
        public bool Result { get; set; }
        public IEnumerable<DFUWarning> Statuses { get; set; }
    }
}
