using LensControlService.Utilities;
namespace LensControlService.DfuExecution;

/// <summary>
///  Holds a devices info and a system clockTime after which we should retry the latest DFU
/// </summary>
public class DeviceDataAndNextTimeForAutomaticNewerDfuCheck
{

    public DeviceData? DeviceData { get; set; }
    /// <summary>
    /// Wall-clock time after which the automatic check for a newer update may run again.
    /// </summary>
    public System.DateTimeOffset NextAutomaticDFUCheck {get; set ;}
	/// <summary>
    /// This can be used to end a retry operation
    /// </summary>
    public CancellationTokenSource? RetryCancellationTokenSource { get; set; }

}
