using LensControlService.Utilities;
using Microsoft.AspNetCore.Components.Rendering;
using ValviFen.Data;

namespace ValviFen.Pages;

/// <summary>
/// Pairs the device and shows it on the pairing component: loading while it runs, the success
/// overlay when it worked. Then it goes on to the successful page, or to the failed page, which
/// counts down to one more try only after a first try.
/// </summary>
[Route("/Pairing")]
[Route("/Pairing/{firstTry}")]
public class Pairing : ComponentBase
{
    [Parameter]
    public string? FirstTry { get; set; }

    [Inject]
    public DataModel? DataModel { get; set; }

    [Inject]
    public IDevicePairingService? DevicePairingService { get; set; }

    [Inject]
    public NavigationManager? NavigationManager { get; set; }

    private PairingResultStatus pairingResult = PairingResultStatus.Unknown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PairingComponent>(0);
        builder.AddComponentParameter(1, "PairingResult", (PairingResultStatus?)pairingResult);
        builder.AddComponentParameter(2, "PathToDeviceImage", DataModel!.Device.PathToImage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Pairs once the page is live, not while it is prerendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;
        pairingResult = await DevicePairingService!.PairAsync(DataModel!.Device.MacAddress, DataModel.Device.PairingType);
        if (pairingResult == PairingResultStatus.Success)
        {
            DataModel.Device.Attached = true;
            StateHasChanged();
            await Task.Delay(1000);
            NavigationManager!.NavigateTo("/SuccessfulPairing", true);
            return;
        }
        NavigationManager!.NavigateTo(FirstTry == "false" ? "/FailedPairing/false" : "/FailedPairing/true", true);
    }
}
