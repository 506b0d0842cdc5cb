/*
 * Displays a card with a fixed "Loading" header and a body holding the caller's LoadingText,
 * followed by a large pulsing loader in the primary theme colour. It has no state or events, so
 * for a given LoadingText it always renders the same way.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Utils
{
    /// <summary>
    /// Simple loading box with a spinner
    /// </summary>
    [Authorize(Policy = "ConfigAccess")]
    public class LoadingBox : ComponentBase
    {
        /// <summary>
        /// The required modifier makes C# object creation set this property. The text is added as
        /// plain content, so any markup in it is shown as text.
        /// </summary>
        [Parameter]
        public required string LoadingText { get; set; }


        // Build the render tree using C# (code generation instead of razor compilation)
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<TelerikCard>(0);
            __builder.AddComponentParameter(1, "Class", "mb-4");
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<CardHeader>(3);
                __builder2.AddAttribute(4, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(5, "<strong>Loading</strong>");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(6, "\n  ");
                __builder2.OpenComponent<CardBody>(7);
                __builder2.AddAttribute(8, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(9, LoadingText);
                    // A plain space separates the text from the loader so the two do not run
                    // together.
                    __builder3.AddContent(10, " ");
                    __builder3.OpenComponent<TelerikLoader>(11);
                    __builder3.AddComponentParameter(12, "Type", LoaderType.Pulsing);
                    __builder3.AddComponentParameter(13, "ThemeColor", "primary");
                    __builder3.AddComponentParameter(14, "Size", "lg");
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();            
        }
    }
}
