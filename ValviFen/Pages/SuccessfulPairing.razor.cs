/*
 * Shows the page after a successful pairing. It shows a loading line until the injected DataModel
 * has a device, a notice while the device is not attached, and otherwise the device image with an
 * Explore button. Model updates re-render the page, and a service disconnect reloads the app at
 * the root; Dispose removes both handlers. Explore opens the desktop app and then exits this one.
 */
using ValviFen.Data;
using ValviFen.Shared;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Pages;

[Route("/SuccessfulPairing")]
public class SuccessfulPairing : ComponentBase, IDisposable
{
    private readonly string pairingResult = "Loading";

    [Inject]
    public DataModel? DataModel { get; set; }

    [Inject]
    public IAppLifetimeManager? AppLifetimeManager { get; set; }

    [Inject]
    public ILogger<SuccessfulPairing>? Logger { get; set; }

    [Inject]
    public NavigationManager? NavigationManager { get; set; }

    [Inject]
    public ILensDesktopOpener? LensDesktopOpener { get; set; }

    protected override void OnInitialized()
    {
        DataModel!.OnUpdated += OnModelUpdated;
        DataModel!.ServiceDisconnected += OnServiceDisconnected;
    }

    private void OnExploreButtonClick()
    {
        if (Logger is not null && Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Explore button clicked");
        }

        // The opener runs first because ExitApp ends with environment.Exit(0), after which nothing
        // more in this method can be counted on to run.
        LensDesktopOpener!.OpenLensDesktop();
        AppLifetimeManager!.ExitApp();
    }

    private void OnServiceDisconnected()
    {
        NavigationManager!.NavigateTo("/", true);
    }

    private void OnModelUpdated()
    {
        // The re-render is marshalled through InvokeAsync because the model event may fire off the
        // dispatcher.
        _ = InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        DataModel!.OnUpdated -= OnModelUpdated;
        DataModel!.ServiceDisconnected -= OnServiceDisconnected;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (DataModel == null || DataModel.Device == null)
        {
            __builder.AddMarkupContent(0, "<p data-test=\"successfulPairing-paragraph-loading\" class=\"text-center fst-italic mt-4\">Loading...</p>");
            return;
        }

        if (!DataModel!.Device.Attached)
        {
            __builder.OpenComponent<DeviceUnattached>(1);
            __builder.CloseComponent();
            return;
        }

        if (DataModel!.Device.Attached)
        {
            __builder.OpenComponent<DeviceImageWithButtons>(2);
            // The image path is read from the device on each render, so a model update that
            // changes it shows the new image.
            __builder.AddComponentParameter(3, "PathToImage", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DataModel.Device.PathToImage));
            __builder.AddComponentParameter(4, "ExploreButton", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(5, "ExploreAction", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Action?>(OnExploreButtonClick));
            __builder.CloseComponent();
        }
    }
}
