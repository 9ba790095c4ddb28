// Stand-in for the pairing window's native host window (not the product's code): here the window
// is a browser page, which the app can neither hide nor show, so the requests are only logged.
using Microsoft.Extensions.Logging;

namespace ValviFen.StandIns;

public class BrowserWindow : IWindowVisibilityService
{
    private readonly ILogger<BrowserWindow> logger;

    public BrowserWindow(ILogger<BrowserWindow> logger) => this.logger = logger;

    public void HideWindow() => logger.LogInformation("Window hidden");

    public void ShowWindow() => logger.LogInformation("Window shown");
}
