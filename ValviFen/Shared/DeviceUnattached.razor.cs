/*
 * Renders a fixed notice that no device is attached, with a hint to check that the service is
 * running; it has no parameters or state, so every render is the same.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Shared;
public class DeviceUnattached : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<p data-test=\"deviceUnattached-paragraph-information\" class=\"text-center fst-italic mt-4\">No device is attached, Please reconnect your device...</p>\r\n");
        __builder.AddMarkupContent(1, "<p class=\"text-center fst-italic mt-4\">OR</p>\r\n");
        __builder.AddMarkupContent(2, "<p data-test=\"deviceUnattached-paragraph-hint\" class=\"text-center fst-italic mt-4\">Please check if Lens Control Service is running...</p>");
    }
}
