/*
 * Shows a card with an info icon and a bold header, optionally followed by collapsible child
 * content. Clicking the header calls Toggle, which flips Expanded only when ChildContent is
 * present. From that one flag the render then switches the CSS classes, the ExpandIcon's rotation
 * and the header's summary text. While collapsed the header reads HeaderText followed by " - " and
 * InfoText; while expanded InfoText is not rendered and the child content is revealed instead.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Utils
{
    /// <summary>
    /// Simple info box with no deps
    /// </summary>
    [Authorize(Policy = "ConfigAccess")]
    public class InfoBox : ComponentBase
    {

        [Parameter]
        public string InfoText { get; set; } = string.Empty;

        [Parameter]
        public string HeaderText { get; set; } = "Info";

        [Parameter]
        public bool Expanded { get; set; } = true;

        [Parameter]
        public string Width { get; set; } = "100%";

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <summary>
        /// Together with _showHandClass this builds the outer class; with ChildContent set and
        /// Expanded true the result is "mb-4 info-box show-hand info-expanded".
        /// </summary>
        private string _animationClass => this.Expanded ? "info-expanded" : "";
        private string _showHandClass => (this.ChildContent != null) ? "show-hand" : "";

        /// <summary>
        /// With no ChildContent there is nothing to reveal, so Expanded keeps its parameter value
        /// and the header click has no effect.
        /// </summary>
        void Toggle()
        {
            if (this.ChildContent == null)
            {
                return;
            }

            this.Expanded = ! this.Expanded;
        }


        // Build the render tree using C# (code generation instead of razor compilation)
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", $"mb-4 info-box {_showHandClass} {_animationClass}");
            // Width is inserted as-is, so it must be a valid CSS width such as the default "100%".
            __builder.AddAttribute(2, "style", "width: " + Width + ";");
            __builder.OpenComponent<TelerikCard>(3);
            __builder.AddComponentParameter(4, "Class", "veldelor-card veldelor-card--info");
            __builder.AddAttribute(5, "ChildContent", (RenderFragment)((__builder2) => {
                // With a blank or whitespace HeaderText no header is rendered at all, which also
                // removes the only element that calls Toggle.
                if (!string.IsNullOrWhiteSpace(this.HeaderText)) {
                    __builder2.OpenElement(6, "div");
                    __builder2.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Toggle));
                    __builder2.OpenComponent<CardHeader>(8);
                    __builder2.AddAttribute(9, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenElement(10, "div");
                        __builder3.AddAttribute(11, "class", "k-d-flex k-justify-content-between");
                        __builder3.OpenElement(12, "div");
                        __builder3.AddAttribute(13, "style", "text-overflow: ellipsis;");
                        __builder3.OpenComponent<TelerikSvgIcon>(14);
                        __builder3.AddComponentParameter(15, "Icon", SvgIcon.InfoCircle);
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(16, "\n              ");
                        __builder3.OpenElement(17, "strong");
                        __builder3.AddContent(18, HeaderText);
                        __builder3.CloseElement();                        
                        if (!this.Expanded)
                        {
                            __builder3.AddContent(19, " - " + InfoText);
                        }
                        __builder3.CloseElement();
                        if (this.ChildContent != null) {
                            // The icon is passed only Expanded, which sets its rotation; the
                            // toggling itself comes from the surrounding header div's click.
                            __builder3.OpenComponent<ExpandIcon>(20);
                            __builder3.AddComponentParameter(21, "Expanded", this.Expanded);
                            __builder3.CloseComponent();
                        }
                        __builder3.CloseElement();
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                if (this.ChildContent != null) {
                    __builder2.OpenElement(22, "div");
                    // The body stays in the markup when collapsed and only the "expanded" class
                    // changes, so hiding and showing are left to CSS; for example, collapsed
                    // yields "expand-wrapper " with a trailing space.
                    __builder2.AddAttribute(23, "class", "expand-wrapper " + (this.Expanded ? "expanded" : ""));
                    __builder2.OpenComponent<CardBody>(24);
                    __builder2.AddAttribute(25, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddContent(26, ChildContent);
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();                        
        }
    }
}
