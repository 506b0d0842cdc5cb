/*
 * Copies ContentToCopy to the browser clipboard through JS interop and briefly swaps the button
 * icon to a check mark as feedback. The row shows DisplayContent when it is set, otherwise the
 * text that gets copied.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Telerik.SvgIcons;

namespace DorviLia.BlazorComponentLibrary.Components
{
    public partial class CopyButton : ComponentBase
    {
        [Parameter]
        public required string ContentToCopy { get; set; }

        [Parameter]
        public bool IsLink { get; set; } = false;

        [Parameter]
        public string DisplayContent { get; set; } = null;

        // Logic to choose what text to show in the row
        private string DisplayText => DisplayContent ?? ContentToCopy;

        private ISvgIcon CurrentIcon = SvgIcon.Copy;

        private async Task CopyToClipboard()
        {
            try
            {
                // If this call throws, the catch below logs a warning and the icon is never
                // switched, so no success feedback appears.
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", ContentToCopy);
                CurrentIcon = SvgIcon.Check;
                StateHasChanged();
                // The check icon stays for 800 ms. The explicit StateHasChanged calls make each
                // icon change render at once rather than only when the handler ends.
                await Task.Delay(800);
                CurrentIcon = SvgIcon.Copy;
                StateHasChanged();
            }
            catch
            {
                logger.LogWarning("Failed to copy content to clipboard. Running in insecure context?");
            }
        }

        [Inject]
        private ILogger<CopyButton> logger { get; set; }


        [Inject]
        IJSRuntime JS { get; set; }



        [Parameter]
        public string Width { get; set; } = "100%";
    }
}
