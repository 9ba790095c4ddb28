/*
 * Shows the page for a failed pairing attempt and, when reached with the route value "true",
 * counts down from 3 and then reloads into the pairing page at "/Pairing/false". Initialization
 * subscribes to the injected DataModel's update and disconnect events. An update re-renders the
 * page and a disconnect forces a reload at the root. Dispose removes both handlers and sets the
 * flag that stops the countdown. The render shows a loading line until the model has a device, and
 * shows the failure image with Try Again and Bluetooth settings buttons only while that device is
 * not attached; the Try Again label reads the counter that the countdown updates.
 */
using ValviFen.Data;
using ValviFen.Localization;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace ValviFen.Pages;

/// <summary>
/// Without a segment FirstTry stays null and no countdown starts; with one, only the exact,
/// case-sensitive text "true" starts it.
/// </summary>
[Route("/FailedPairing")]
[Route("/FailedPairing/{firstTry}")]
public class FailedPairing : ComponentBase, IDisposable
{
    [Inject]
    public IServiceProvider? ServiceProvider { get; set; }

    [Inject]
    public DataModel? DataModel { get; set; }

    [Inject]
    public NavigationManager? NavigationManager { get; set; }

    [Inject]
    public ILogger<FailedPairing>? Logger { get; set; }

    /// <summary>
    /// Seconds left before the automatic retry; the render shows it in brackets only while it is
    /// above 0.
    /// </summary>
    public int TryAgainCounter { get; set; }

    /// <summary>
    /// Set by Dispose and checked at the start of each countdown step.
    /// </summary>
    private bool disposed;

    [Parameter]
    public string? FirstTry { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Handlers are added on every initialization and removed in Dispose.
        DataModel!.OnUpdated += OnModelUpdated;
        DataModel!.ServiceDisconnected += OnServiceDisconnected;
        if (FirstTry == "true")
        {
            if (Logger is not null && Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Pairing failed, will try again automatically.");
            }

            // Awaiting here holds OnInitializedAsync open for the whole countdown, about four
            // seconds: the steps at 3, 2, 1 and 0 each wait a second, and the step at -1
            // navigates. The first render still happens at the first delay, so the label shows (3)
            // at once.
            await HandleTryAgainCounterAsync(3);
        }
    }

#pragma warning disable IDE0079 // Remove unnecessary suppression
#pragma warning disable IDE0051 // Unused code suppression
    private const string BluetoothSettingsLink = "bthprops.cpl";
    private void OpenBluetoothSettings()
    {
        string bluetoothSettingsLink = BluetoothSettingsLink;

        // Resolved from the container on each click, so every click starts a new process;
        // GetRequiredService throws if IProcess is not registered.
        IProcess process = ServiceProvider!.GetRequiredService<IProcess>();
        if (Logger is not null && Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Bluetooth settings button clicked, bluetoothSettingsLink: " + bluetoothSettingsLink);
        }

        process.StartInfo.FileName = bluetoothSettingsLink;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        // Shell execution hands the target to the operating system to open by its type, instead of
        // running it as an executable.
        process.StartInfo.UseShellExecute = true;
        process.StartInfo.RedirectStandardOutput = false;
        process.StartInfo.RedirectStandardError = false;
        process.StartInfo.WorkingDirectory = null;
        process.EnableRaisingEvents = true;
        process.Start();
    }

    [Inject]
    private IStringLocalizer<StringsResources>? Localizer { get; set; }

    /// <summary>
    /// Recursive countdown. The label shows the count only while it is above zero, and the last
    /// step at 0 still waits one second before navigating. A forced reload leaves the page during
    /// navigation. A page left or disposed meanwhile stops counting and goes nowhere.
    /// </summary>
    private async Task HandleTryAgainCounterAsync(int leftSeconds)
    {
        if (disposed)
        {
            return;
        }

        // The counter is set before the delay but drawn after it, so a model update during the
        // wait can show the new value early; at 2, for example, the label may read (2) before that
        // one-second step ends.
        TryAgainCounter = leftSeconds;
        if (TryAgainCounter >= 0)
        {
            await Task.Delay(1000);
            // InvokeAsync runs the re-render on the component's dispatcher, because the
            // continuation after Task.Delay may run elsewhere.
            await InvokeAsync(StateHasChanged);
            await HandleTryAgainCounterAsync(leftSeconds - 1);
        }
        else
        {
            NavigationManager!.NavigateTo("/Pairing/false", true);
        }
    }

    private void OnServiceDisconnected()
    {
        // Losing the service sends the app to the root with a full reload instead of client-side
        // routing.
        NavigationManager!.NavigateTo("/", true);
    }

    private void OnModelUpdated()
    {
        // Model events can arrive off the render thread, so the re-render goes through
        // InvokeAsync; the returned task is discarded, so the handler does not wait for it.
        _ = InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        disposed = true;
        // Without unsubscribing, a DataModel that outlives this page would keep calling its
        // handlers after disposal.
        DataModel!.OnUpdated -= OnModelUpdated;
        DataModel!.ServiceDisconnected -= OnServiceDisconnected;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Until the model and its device exist, only a loading line is shown; when the device is
        // attached, nothing below renders.
        if (DataModel == null || DataModel.Device == null)
        {
            __builder.AddMarkupContent(0, "<p data-test=\"failedPairing-paragraph-loading\" class=\"text-center fst-italic mt-4\" b-ffocpmcuwp>Loading...</p>");
            return;
        }

        if (!DataModel!.Device.Attached)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "first-time-connect");
            __builder.AddAttribute(3, "b-ffocpmcuwp");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "b-ffocpmcuwp");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "frame-1633 images-parent");
            __builder.AddAttribute(8, "b-ffocpmcuwp");
            __builder.AddMarkupContent(9, "<img data-test=\"failedPairing-img-pairingFailed\" class=\"image2\" src=\"./images/pairingfailed.png\" b-ffocpmcuwp>\r\n                ");
            __builder.OpenElement(10, "p");
            __builder.AddAttribute(11, "data-test", "failedPairing-paragraph-unsuccessful");
            __builder.AddAttribute(12, "class", "pairing-unsuccessful");
            __builder.AddAttribute(13, "b-ffocpmcuwp");
            __builder.AddContent(14, Localizer!["PairingUnsuccessful"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\r\n    ");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "frame-1653");
            __builder.AddAttribute(18, "b-ffocpmcuwp");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "b-ffocpmcuwp");
            __builder.OpenElement(21, "a");
            __builder.AddAttribute(22, "data-test", "failedPairing-anchor-tryAgain");
            __builder.AddAttribute(23, "href", "/Pairing/false");
            __builder.AddAttribute(24, "class", "connect");
            __builder.AddAttribute(25, "b-ffocpmcuwp");
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "try-again-button");
            __builder.AddAttribute(28, "b-ffocpmcuwp");
            __builder.AddContent(29, Localizer!["TryAgain"]);
            __builder.AddContent(30, " ");
            // Gives, for example, "Try Again (3)"; at 0 or below, only the label and a trailing
            // space remain.
            __builder.AddContent(31, TryAgainCounter > 0 ? "(" + TryAgainCounter + ")" : "");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\r\n            ");
            __builder.OpenElement(33, "a");
            __builder.AddAttribute(34, "data-test", "failedPairing-anchor-bluetoothSettings");
            __builder.AddAttribute(35, "href", "javascript:void(0);");
            // The anchor's href does nothing, so a click runs only this callback.
            __builder.AddAttribute(36, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, delegate()
            {
                OpenBluetoothSettings();
            }));
            __builder.AddAttribute(37, "class", "explore bth-settings");
            __builder.AddAttribute(38, "b-ffocpmcuwp");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "explore-button");
            __builder.AddAttribute(41, "b-ffocpmcuwp");
            __builder.AddContent(42, Localizer!["BluetoothSettings"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
#pragma warning restore IDE0051 // Remove unused code suppression
#pragma warning restore IDE0079 // Remove unnecessary suppression
}
