using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValviFen;

/// <summary>
/// The window's document: its styles, the routes rendered on the server interactively (live, as the
/// window's web view renders them, not prerendered), and the script that connects them.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.AddMarkupContent(3, "<head><meta charset=\"utf-8\" /><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" /><base href=\"/\" /><title>ValviFen</title><link rel=\"stylesheet\" href=\"css/app.css\" /></head>");
        builder.OpenElement(4, "body");
        builder.OpenComponent<Routes>(5);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
