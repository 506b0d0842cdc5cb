/*
 * Shows a warning card with a warning triangle icon followed by the WarningText parameter, or
 * renders nothing when that text is null or empty.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class WarningBox : ComponentBase
    {
        /// <summary>
        /// Loaded warning text
        /// </summary>
        [Parameter]
        public required string WarningText { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A null or empty text produces no frames at all, so neither an empty card nor its
            // bottom margin appears.
            if (string.IsNullOrEmpty(WarningText))
            {
                return;
            }

            RenderFragment bodyContent = bodyBuilder =>
            {
                bodyBuilder.OpenComponent<TelerikSvgIcon>(0);
                bodyBuilder.AddComponentParameter(1, "Icon", SvgIcon.WarningTriangle);
                bodyBuilder.AddComponentParameter(2, "ThemeColor", "warning");
                bodyBuilder.CloseComponent();
                bodyBuilder.AddContent(3, " ");
                bodyBuilder.AddContent(4, WarningText);
            };

            // The body fragment is nested inside the card fragment so the icon and text render
            // within the card's CardBody section.
            RenderFragment cardContent = cardBuilder =>
            {
                cardBuilder.OpenComponent<CardBody>(0);
                cardBuilder.AddAttribute(1, "ChildContent", bodyContent);
                cardBuilder.CloseComponent();
            };

            builder.OpenComponent<TelerikCard>(0);
            builder.AddComponentParameter(1, "Class", "veldelor-card veldelor-card--warning mb-4");
            builder.AddAttribute(2, "ChildContent", cardContent);
            builder.CloseComponent();
        }
    }
}
