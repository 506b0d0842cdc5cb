/*
 * Shows a boolean as a Telerik SVG icon. True draws a green check. False draws the caller's
 * Negative fragment when one is given, or a red X otherwise. Size is passed to whichever icon is
 * drawn.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Utils;

[Authorize(Policy = "ConfigAccess")]
public class BoolIcon : ComponentBase
{
    [Parameter]
    public bool Value { get; set; }

    [Parameter]
    public RenderFragment? Negative { get; set; }

    [Parameter]
    public string Size { get; set; } = "md";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each branch returns early, so exactly one of the three outputs is rendered. The branches
        // use separate sequence numbers (0–3, 4, 5–8), which lets Blazor's diffing tell them apart
        // when Value changes.
        if (Value)
        {
            builder.OpenComponent<TelerikSvgIcon>(0);
            builder.AddComponentParameter(1, "Icon", SvgIcon.Check);
            builder.AddComponentParameter(2, "ThemeColor", "success");
            builder.AddComponentParameter(3, "Size", Size);
            builder.CloseComponent();
            return;
        }

        if (Negative != null)
        {
            builder.AddContent(4, Negative);
            return;
        }

        builder.OpenComponent<TelerikSvgIcon>(5);
        builder.AddComponentParameter(6, "Icon", SvgIcon.X);
        builder.AddComponentParameter(7, "ThemeColor", "error");
        builder.AddComponentParameter(8, "Size", Size);
        builder.CloseComponent();
    }
}
