/*
 * Wraps the pages that use this layout in a header with a logo and a dismiss control, and places
 * the routed page's Body after that header. Clicking dismiss logs the click and asks the app
 * lifetime manager to exit, which hides the window and calls exit.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen.Shared;

public class MainLayout : LayoutComponentBase
{
    [Inject]
    public IAppLifetimeManager? AppLifetimeManager { get; set; }

    [Inject]
    public ILogger<MainLayout>? Logger { get; set; }

    /// <summary>
    /// If no lifetime manager was injected, the null-conditional call leaves this method only
    /// logging.
    /// </summary>
    public void ExitApp()
    {
        if (Logger is not null && Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Dismiss button clicked, exiting app");
        }

        AppLifetimeManager?.ExitApp();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "container-fluid h-100");
        __builder.AddAttribute(2, "b-w05xdd0tnu");
        __builder.OpenElement(3, "main");
        __builder.AddAttribute(4, "b-w05xdd0tnu");
        __builder.OpenElement(5, "article");
        __builder.AddAttribute(6, "class", "justify-content-center main-body");
        __builder.AddAttribute(7, "b-w05xdd0tnu");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "frame-1653 header ");
        __builder.AddAttribute(10, "b-w05xdd0tnu");
        __builder.AddMarkupContent(11, "<img data-test=\"mainLayout-img-logo\" class=\"logo\" src=\"./images/logo.png\" b-w05xdd0tnu>\r\n                ");
        __builder.OpenElement(12, "a");
        __builder.AddAttribute(13, "data-test", "mainLayout-anchor-dismiss");
        // The anchor has no href, so the click reaches only this callback.
        __builder.AddAttribute(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, ExitApp));
        __builder.AddAttribute(15, "class", "dismiss");
        __builder.AddAttribute(16, "b-w05xdd0tnu");
        __builder.AddMarkupContent(17, "<div class=\"dismiss-button\" b-w05xdd0tnu><img class=\"dismiss-icon\" src=\"./images/x.png\" b-w05xdd0tnu></div>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n            ");
        // Body is the content of the page being shown, inserted below the header.
        __builder.AddContent(19, Body);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
