/*
 * Renders the first Click to JOIN wizard step: two selectable cards, for Cisco Webex and HP Poly,
 * laid out side by side. Each card is bound to its own boolean in Options, so the two choices are
 * independent and any combination, including neither, can be set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.BlazorComponentLibrary.Icons;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Microsoft.AspNetCore.Components;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Utils;

namespace DorviLia.ConfigV2.Components.ClickToJoin;

[Authorize(Policy = "ConfigAccess")]
public class ClickToJoinWizardInitial : ComponentBase
{
    /// <summary>
    /// Defaults to a fresh instance so the step still renders when no options are passed; the card
    /// callbacks write into whichever instance this holds.
    /// </summary>
    [Parameter]
    public ClickToJoinOptions Options { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMarkupContent(1, "<h2 class=\"mb-4\">\n    What types of devices are going to be used for Click to JOIN?\n  </h2>\n  ");
        builder.OpenComponent<TelerikStackLayout>(2);
        builder.AddComponentParameter(3, "Spacing", "20px");
        builder.AddComponentParameter(4, "Orientation", StackLayoutOrientation.Horizontal);
        builder.AddComponentParameter(5, "VerticalAlign", StackLayoutVerticalAlign.Stretch);
        // The stack lays the cards out horizontally with 20px spacing and stretches them to equal
        // height.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenComponent<VeldelorSelectableCard>(7);
            layout.AddComponentParameter(8, "Value", Options.CiscoWebex);
            // Writes the toggled value straight into Options; this component raises no change
            // event of its own.
            layout.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { Options.CiscoWebex = value; }));
            layout.AddAttribute(10, "Body", (RenderFragment)(card =>
            {
                card.OpenComponent<TelerikSvgIcon>(11);
                card.AddComponentParameter(12, "Class", "poly");
                card.AddComponentParameter(13, "Icon", SkyIcon.WebexIcon);
                card.AddComponentParameter(14, "Size", "xxl");
                card.CloseComponent();
                card.AddMarkupContent(15, "\n      ");
                card.AddMarkupContent(16, "<span class=\"toggle-label\">Cisco Webex</span>");
            }));
            layout.CloseComponent();
            layout.AddMarkupContent(17, "\n\n    ");

            layout.OpenComponent<VeldelorSelectableCard>(18);
            layout.AddComponentParameter(19, "Value", Options.Poly);
            // Same pattern for HP Poly, reusing the poly icon class and xxl size of the Webex
            // card.
            layout.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { Options.Poly = value; }));
            layout.AddAttribute(21, "Body", (RenderFragment)(card =>
            {
                card.OpenComponent<TelerikSvgIcon>(22);
                card.AddComponentParameter(23, "Class", "poly");
                card.AddComponentParameter(24, "Icon", SkyIcon.HPPoly);
                card.AddComponentParameter(25, "Size", "xxl");
                card.CloseComponent();
                card.AddMarkupContent(26, "\n      ");
                card.AddMarkupContent(27, "<span class=\"toggle-label\">HP Poly</span>");
            }));
            layout.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
