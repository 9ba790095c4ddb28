namespace LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;

/// <summary>
/// Represents the options pertaining to service automatic update.
/// </summary>
public class ServiceAutomaticUpdateOptions
{
    /// <summary>
    /// Enables automatic update of the service.
    /// </summary>
    public bool EnableAutomaticUpdate { get; set; }
}
