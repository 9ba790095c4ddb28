/*
 * Contract for asynchronously detecting and disabling the Valnenex update services, with a
 * cancellation token.
 */
namespace LensControlService.DfuExecution.ValnenexUpdateServicesHandler
{
    public interface IValnenexUpdateServicesHandler
    {
        Task DetectAndDisableValnenexUpdateServicesAsync(CancellationToken cancellationToken);
    }
}
