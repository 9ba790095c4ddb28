/*
 * Contract for trying to update every software component, cancellable through the token.
 */
namespace LensControlService.DfuExecution;

public interface ISoftwareComponentUpdater
{
    Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken);
}
