/*
 * Developer tools page that lays out three tiles in a grid: reset configuration, clear setup
 * options and generate devices. It holds no state of its own, and each tile component does its own
 * work.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.ConfigV2.Components.DevTools;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("devtools")]
[LayoutAttribute(typeof(Layout.MainLayout))]
public class DevTools : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "devtools-shell");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "devtools-grid");
        builder.OpenComponent<ResetConfigTile>(4);
        builder.CloseComponent();
        builder.OpenComponent<ClearConfigSetupOptionsTile>(5);
        builder.CloseComponent();
        builder.OpenComponent<GenerateDevicesTile>(6);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
