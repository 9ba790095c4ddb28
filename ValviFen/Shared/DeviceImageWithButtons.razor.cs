/*
 * Renders a device picture with an optional status overlay and up to two action links. Loading and
 * Successful each add their own overlay image and blur the device picture; other status values
 * show the picture plain. The Connect link goes to /Pairing, and the Explore link runs the
 * caller's ExploreAction.
 */
using ValviFen.Data;
using ValviFen.Localization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace ValviFen.Shared;
public class DeviceImageWithButtons : ComponentBase
{
  [Parameter]
  public bool ConnectButton { get; set; }

  [Parameter]
  public bool ExploreButton { get; set; }

  /// <summary>
  /// Must be set whenever ExploreButton is true, because the click handler invokes it with the
  /// null-forgiving operator and would throw on null.
  /// </summary>
  [Parameter]
  public Action? ExploreAction { get; set; }

  [Parameter]
  public string PathToImage { get; set; } = string.Empty;

  [Parameter]
  public PairingStatus Status { get; set; }

  [Inject]
  private IStringLocalizer<StringsResources>? Localizer { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "first-time-connect");
    __builder.AddAttribute(2, "b-kq1yg43nfa");
    __builder.OpenElement(3, "div");
    __builder.AddAttribute(4, "b-kq1yg43nfa");
    __builder.OpenElement(5, "div");
    __builder.AddAttribute(6, "class", "frame-1633 images-parent");
    __builder.AddAttribute(7, "b-kq1yg43nfa");
    if (Status == PairingStatus.Loading)
    {
      __builder.AddMarkupContent(8, "<img data-test=\"deviceImageWithButtons-img-loading\" class=\"image1 loading\" src=\"./images/loading.png\" b-kq1yg43nfa>");
    }
    else if (Status == PairingStatus.Successful)
    {
      __builder.AddMarkupContent(9, "<img data-test=\"deviceImageWithButtons-img-successful\" class=\"image1\" src=\"./images/successful.png\" b-kq1yg43nfa>");
    }

    __builder.OpenElement(10, "img");
    __builder.AddAttribute(11, "data-test", "deviceImageWithButtons-img-deviceImage");
    // Gives "image2 blurred" for Loading or Successful, and "image2 " with a trailing space
    // otherwise.
    __builder.AddAttribute(12, "class", "image2 " + (Status == PairingStatus.Loading || Status == PairingStatus.Successful ? "blurred" : ""));
    // Set as an attribute so it can change between renders, unlike the fixed overlay markup above.
    __builder.AddAttribute(13, "src", PathToImage);
    __builder.AddAttribute(14, "b-kq1yg43nfa");
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(15, "\r\n    ");
    __builder.OpenElement(16, "div");
    __builder.AddAttribute(17, "class", "frame-1653");
    __builder.AddAttribute(18, "b-kq1yg43nfa");
    // Both links sit in the same container; either, both or neither can appear.
    if (ConnectButton)
    {
      __builder.OpenElement(19, "a");
      __builder.AddAttribute(20, "data-test", "deviceImageWithButtons-button-connect");
      // A plain link, so the move to /Pairing happens without a forced reload.
      __builder.AddAttribute(21, "href", "/Pairing");
      __builder.AddAttribute(22, "class", "connect");
      __builder.AddAttribute(23, "b-kq1yg43nfa");
      __builder.OpenElement(24, "div");
      __builder.AddAttribute(25, "class", "connect-button");
      __builder.AddAttribute(26, "b-kq1yg43nfa");
      __builder.AddContent(27, Localizer!["Connect"]);
      __builder.CloseElement();
      __builder.CloseElement();
    }

    if (ExploreButton)
    {
      __builder.OpenElement(28, "a");
      __builder.AddAttribute(29, "data-test", "deviceImageWithButtons-button-explore");
      // The href does nothing; the click is handled only through the onclick callback.
      __builder.AddAttribute(30, "href", "javascript:void(0);");
      __builder.AddAttribute(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, delegate()
      {
        ExploreAction!.Invoke();
      }));
      __builder.AddAttribute(32, "class", "explore");
      __builder.AddAttribute(33, "b-kq1yg43nfa");
      __builder.OpenElement(34, "div");
      __builder.AddAttribute(35, "class", "explore-button");
      __builder.AddAttribute(36, "b-kq1yg43nfa");
      __builder.AddContent(37, Localizer!["Explore"]);
      __builder.CloseElement();
      __builder.CloseElement();
    }

    __builder.CloseElement();
    __builder.CloseElement();
  }
}
