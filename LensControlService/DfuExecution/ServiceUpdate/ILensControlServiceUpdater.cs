/*
 * Contract for trying a service update asynchronously, returning a boolean and honouring
 * cancellation.
 */
namespace LensControlService.DfuExecution.ServiceUpdate
{
    public interface ILensControlServiceUpdater
    {
        Task<bool> TryUpdateServiceAsync(CancellationToken cancellationToken);
    }
}
