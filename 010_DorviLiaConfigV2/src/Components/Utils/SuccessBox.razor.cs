/*
 * Renders a success card from code: a bold "Success" header, a body with the parameter text
 * followed by a large green check icon, and an actions row holding one flat Dismiss button.
 * Clicking the button invokes OnDismissed, so the parent decides whether to hide the box; the
 * component itself keeps no state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class SuccessBox : ComponentBase
    {
        /// <summary>
        /// Loaded success text
        /// </summary>
        [Parameter]
        public required string SuccessText { get; set; }

        /// <summary>
        /// Raised with no arguments when Dismiss is clicked; if the parent binds nothing, a click
        /// calls no parent code.
        /// </summary>
        [Parameter]
        public EventCallback OnDismissed { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The method group converts to a RenderFragment, so BuildCardContent runs only when
            // the TelerikCard renders its child content.
            RenderFragment cardContent = BuildCardContent;

            builder.OpenComponent<TelerikCard>(0);
            builder.AddComponentParameter(1, "Class", "veldelor-card veldelor-card--success mb-4");
            builder.AddAttribute(2, "ChildContent", cardContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Header, body and actions are built as separate fragments and handed to the three card
        /// sections; each one numbers its frames from 0 because each is rendered inside its own
        /// child component.
        /// </summary>
        private void BuildCardContent(RenderTreeBuilder builder)
        {
            RenderFragment headerContent = headerBuilder =>
            {
                headerBuilder.AddMarkupContent(0, "<strong>Success</strong>");
            };

            RenderFragment bodyContent = bodyBuilder =>
            {
                bodyBuilder.AddContent(0, SuccessText);
                bodyBuilder.AddContent(1, " ");
                bodyBuilder.OpenComponent<TelerikSvgIcon>(2);
                bodyBuilder.AddComponentParameter(3, "Icon", SvgIcon.Check);
                bodyBuilder.AddComponentParameter(4, "Size", "xxxl");
                bodyBuilder.AddComponentParameter(5, "ThemeColor", "success");
                bodyBuilder.CloseComponent();
            };

            RenderFragment dismissContent = buttonBuilder =>
            {
                buttonBuilder.AddContent(0, "Dismiss");
            };

            RenderFragment actionsContent = actionsBuilder =>
            {
                actionsBuilder.OpenComponent<TelerikButton>(0);
                // Wraps the parameterless OnDismissed in a MouseEventArgs callback so it matches
                // the type of the button's OnClick; the click arguments are dropped.
                actionsBuilder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismissed));
                actionsBuilder.AddComponentParameter(2, "FillMode", "flat");
                actionsBuilder.AddAttribute(3, "ChildContent", dismissContent);
                actionsBuilder.CloseComponent();
            };

            builder.OpenComponent<CardHeader>(0);
            builder.AddAttribute(1, "ChildContent", headerContent);
            builder.CloseComponent();

            builder.OpenComponent<CardBody>(2);
            builder.AddAttribute(3, "ChildContent", bodyContent);
            builder.CloseComponent();

            builder.OpenComponent<CardActions>(4);
            builder.AddComponentParameter(5, "Layout", CardActionsLayout.Start);
            builder.AddAttribute(6, "ChildContent", actionsContent);
            builder.CloseComponent();
        }
    }
}
