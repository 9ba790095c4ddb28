/*
 * Contract for installing an installable with a post-install configuration, returning a boolean,
 * with cancellation.
 */
using System.Threading;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

public interface ILensDesktopInstaller
{
    bool Install(string installable, PostInstallConfig config, CancellationToken cancellationToken);
}
