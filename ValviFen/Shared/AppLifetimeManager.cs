/*
 * Ends the app by hiding its window, when a window visibility service was supplied, and then
 * calling the environment's exit with code 0.
 */
using LensControlService.Utilities.Wrappers;

namespace ValviFen.Shared;
public class AppLifetimeManager : IAppLifetimeManager
{
    private readonly IWindowVisibilityService? windowVisibilityService;
    private readonly IEnvironment environment;

    public AppLifetimeManager(IWindowVisibilityService? windowVisibilityService, IEnvironment environment)
    {
        this.windowVisibilityService = windowVisibilityService;
        this.environment = environment;
    }

    public void ExitApp()
    {
        windowVisibilityService?.HideWindow();
        environment.Exit(0);
    }
}
