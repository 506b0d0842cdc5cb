/*
 * Renders the ControlConfig component, with no parameters, as the whole page at the sandbox route
 * for users meeting the ConfigAccess policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.ConfigV2.Components.Control;
using DorviLia.ConfigV2.Components.Layout;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("sandbox")]
[Layout(typeof(MainLayout))]
public class Sandbox : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ControlConfig>(0);
        builder.CloseComponent();
    }
}
