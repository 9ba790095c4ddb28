/*
 * Renders the root page from the inherited data model and picks one of three views: a loading
 * message, the device image with a connect button, or an unattached-device notice. Checks run in
 * order and the first match returns.
 */
using ValviFen.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Pages;

[Route("/")]
public class Index : IndexBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (DataModel == null || DataModel.Device == null)
        {
            builder.AddMarkupContent(0, "<p data-test=\"index-paragraph-loading\" class=\"text-center fst-italic mt-4\" b-tk1u9f2g4f>Loading...</p>");
            return;
        }

        // A non-empty MAC address takes priority over Attached: a set MAC with Attached false
        // still shows the image and connect button.
        if (DataModel.Device?.MacAddress?.Length > 0)
        {
            builder.OpenComponent<DeviceImageWithButtons>(1);
            builder.AddComponentParameter(2, "PathToImage", DataModel.Device.PathToImage);
            builder.AddComponentParameter(3, "ConnectButton", true);
            builder.CloseComponent();
            return;
        }

        // Only reached when the MAC is empty or null.
        if (DataModel.Device?.Attached == false)
        {
            builder.OpenComponent<DeviceUnattached>(4);
            builder.CloseComponent();
            return;
        }

        // These sequence numbers differ from 1 to 3 despite the same output, because each source
        // position in a render tree needs its own number.
        if (DataModel.Device?.Attached ?? false)
        {
            builder.OpenComponent<DeviceImageWithButtons>(5);
            builder.AddComponentParameter(6, "PathToImage", DataModel.Device.PathToImage);
            builder.AddComponentParameter(7, "ConnectButton", true);
            builder.CloseComponent();
        }
    }
}
