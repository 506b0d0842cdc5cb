/*
 * Shows a text next to a copy icon; a click writes Text to the clipboard through the browser's
 * navigator.clipboard.writeText, swaps the icon to a check mark for 1.5 seconds, then swaps it
 * back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class CopyText : ComponentBase
    {
        [Parameter] public string Text { get; set; } = string.Empty;
        [Inject] IJSRuntime JS { get; set; }
        private bool _copied = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-card k-card-body d-flex k-flex-row align-items-center gap-2");
            builder.AddAttribute(2, "style", "flex-direction: row !important; ");

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "style", "margin-right: 1%");
            builder.AddContent(5, Text);
            builder.CloseElement();

            // Both branches wire the same handler, so clicking the check mark copies again.
            if (!_copied)
            {
                builder.OpenComponent<TelerikSvgIcon>(6);
                builder.AddComponentParameter(7, "Icon", (ISvgIcon)SvgIcon.Copy);
                builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyToClipboard));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<TelerikSvgIcon>(9);
                builder.AddComponentParameter(10, "Icon", (ISvgIcon)SvgIcon.Check);
                builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyToClipboard));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private async Task CopyToClipboard()
        {
            // If this interop call throws, _copied is never set and the icon does not change.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Text);
            _copied = true;
            // The automatic rerender for this event came at the first await, before the flag
            // changed, so this explicit call is what shows the check mark during the delay.
            StateHasChanged();
            await Task.Delay(1500);
            _copied = false;
            StateHasChanged();
        }
    }
}
