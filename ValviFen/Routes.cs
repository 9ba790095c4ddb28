/*
 * Renders a Router that finds routed components in this assembly and draws the matched page
 * through RouteView inside MainLayout.
 */
using Microsoft.AspNetCore.Components.Rendering;
using ValviFen.Shared;

namespace ValviFen;

/// <summary>
/// Finds the page for the address and draws it in the main layout.
/// </summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        // Found builds a fragment for each matched route. Its sequence numbers 3 to 5 count within
        // this inner builder.
        builder.AddComponentParameter(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => view =>
        {
            view.OpenComponent<RouteView>(3);
            view.AddComponentParameter(4, "RouteData", routeData);
            view.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            view.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
