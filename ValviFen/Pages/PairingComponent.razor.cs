/*
 * Maps a pairing result to a DeviceImageWithButtons view. No result or Unknown shows the device
 * image under the loading status, Success shows it under the successful status, and any other
 * value renders nothing.
 */
using ValviFen.Data;
using ValviFen.Shared;
using LensControlService.Utilities;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Pages;
public class PairingComponent : ComponentBase
{
    [Parameter]
    public PairingResultStatus? PairingResult { get; set; } = PairingResultStatus.Unknown;

    [Parameter]
    public string PathToDeviceImage { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Null and Unknown are handled alike, both giving the loading status.
        if (PairingResult is null || PairingResult == PairingResultStatus.Unknown)
        {
            __builder.OpenComponent<DeviceImageWithButtons>(0);
            __builder.AddComponentParameter(1, "PathToImage", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(PathToDeviceImage));
            __builder.AddComponentParameter(2, "Status", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PairingStatus>(PairingStatus.Loading));
            __builder.CloseComponent();
        }
        else if (PairingResult == PairingResultStatus.Success)
        {
            __builder.OpenComponent<DeviceImageWithButtons>(3);
            __builder.AddComponentParameter(4, "PathToImage", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(PathToDeviceImage));
            __builder.AddComponentParameter(5, "Status", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PairingStatus>(PairingStatus.Successful));
            __builder.CloseComponent();
        }
    }
}
