/*
 * Shows Text in a resizable text area with a copy button beside it; clicking writes Text to the
 * clipboard via navigator.clipboard.writeText and, for 1.5 seconds, switches the button's icon,
 * title and aria-label to a copied state before restoring them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class CopyTextArea : ComponentBase
    {
        [Parameter] public string Text { get; set; } = string.Empty;
        [Parameter] public bool ReadOnly { get; set; }
        [Inject] IJSRuntime JS { get; set; }
        private bool _copied = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-card k-card-body copy-text-area");

            builder.OpenElement(2, "div");
            // min-width: 0 lets this wrapper shrink below its content width when its parent lays
            // it out with flexbox.
            builder.AddAttribute(3, "style", "flex: 1 1 auto; min-width: 0;");
            builder.OpenComponent<TelerikTextArea>(4);
            // Value is passed one way with no change callback, so the button copies the Text
            // parameter rather than text typed into an editable area.
            builder.AddComponentParameter(5, "Value", Text);
            builder.AddComponentParameter(6, "ReadOnly", ReadOnly);
            builder.AddComponentParameter(7, "ResizeMode", (TextAreaResizeMode?)TextAreaResizeMode.Auto);
            builder.AddComponentParameter(8, "Rows", (int?)5);
            builder.AddComponentParameter(9, "Width", "100%");
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(10, "\n  ");

            // The same label feeds both the tooltip and the screen reader name, so both read
            // "Copied" while the flag is set.
            string label = _copied ? "Copied" : "Copy";
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "copy-text-area__button");
            builder.AddAttribute(14, "title", label);
            builder.AddAttribute(15, "aria-label", label);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyToClipboard));
            builder.OpenComponent<TelerikSvgIcon>(17);
            builder.AddComponentParameter(18, "Icon", _copied ? (ISvgIcon)SvgIcon.Check : SvgIcon.Copy);
            builder.AddComponentParameter(19, "Size", "lg");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private async Task CopyToClipboard()
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Text);
            // Set after the interop call, so a failed write throws before the flag changes;
            // StateHasChanged then renders the copied state, since the handler's automatic
            // rerender already happened at the first await.
            _copied = true;
            StateHasChanged();
            await Task.Delay(1500);
            _copied = false;
            StateHasChanged();
        }
    }
}
