/*
 * Declares namespaces imported by every file in the project through global using directives; the
 * component class below renders nothing, so using it as a component adds no output.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Net.Http;
global using System.Net.Http.Json;
global using System.Threading.Tasks;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Routing;
global using Microsoft.Extensions.Logging;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.AspNetCore.Components.Web.Virtualization;
global using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValviFen;

public class _Imports : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }
}
