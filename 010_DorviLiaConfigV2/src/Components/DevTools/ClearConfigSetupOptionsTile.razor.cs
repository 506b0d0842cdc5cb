/*
 * Renders a developer-tools card whose button opens a confirmation window and, only after the user
 * confirms, clears the stored configuration setup choices through the injected repository. The
 * card, the button and the window are built in BuildRenderTree. The window's visibility follows
 * _showConfirmDialog, which the open button, the window's own visibility change and the Yes/No
 * handlers all set. On Yes the flag is cleared before the awaited repository call, and the
 * captured message box then reports success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.ConfigurationSetup;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.DevTools
{
    [Authorize(Policy = "ConfigAccess")]
    public class ClearConfigSetupOptionsTile : ComponentBase
    {
        /// <summary>
        /// Passed to the TelerikWindow as Visible and updated from its VisibleChanged, so it is
        /// true only while the confirmation window should be shown.
        /// </summary>
        private bool _showConfirmDialog;
        /// <summary>
        /// Stays null until the first render captures the reference, which is why
        /// ConfirmClearConfigSetup reaches it through ?.
        /// </summary>
        private VeldelorMessageBox? _messageBox;

        /// <summary>
        /// Filled by dependency injection when the component is created and used without a null
        /// check in ConfirmClearConfigSetup.
        /// </summary>
        [Inject]
        private IConfigSetupRepository ConfigSetupRepository { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so the renderer can match the same element
            // between renders, and any new element needs its own unused number.
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "devtools-card");
            builder.OpenComponent<VeldelorMessageBox>(2);
            builder.AddComponentReferenceCapture(3, value => _messageBox = (VeldelorMessageBox)value);
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\n\n  ");
            builder.AddMarkupContent(5, "<div class=\"devtools-card__header\"><span class=\"devtools-card__badge devtools-card__badge--warning\">RESET</span>\n    <h3>Clear Config Setup Options</h3></div>\n  ");
            builder.AddMarkupContent(6, "<p class=\"devtools-card__text\">Clears the saved first-time setup choices so the configuration setup flow can run again.</p>\n  ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "devtools-card__actions");
            builder.OpenComponent<TelerikButton>(9);
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after the handler runs, so setting the flag is enough to show the window.
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClearConfigSetupClick));
            builder.AddComponentParameter(11, "ThemeColor", "primary");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(13, "\n      Clear setup options\n    ")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n\n  ");
            builder.OpenComponent<TelerikWindow>(15);
            builder.AddComponentParameter(16, "Visible", _showConfirmDialog);
            // Keeps the flag in step when the window changes its own visibility, so a later click
            // on the open button can show it again.
            builder.AddComponentParameter(17, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showConfirmDialog = value));
            builder.AddAttribute(18, "WindowTitle", (RenderFragment)(title =>
                title.AddMarkupContent(19, "\n      Confirm clear setup options\n    ")));
            builder.AddAttribute(20, "WindowContent", (RenderFragment)(windowContent =>
            {
                windowContent.OpenElement(21, "div");
                windowContent.AddMarkupContent(22, "<p>Are you sure you want to clear the saved config setup options?</p>\n        ");
                windowContent.OpenComponent<TelerikButton>(23);
                windowContent.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmClearConfigSetup));
                windowContent.AddComponentParameter(25, "ThemeColor", "primary");
                windowContent.AddComponentParameter(26, "Class", "me-2");
                windowContent.AddAttribute(27, "ChildContent", (RenderFragment)(yes => yes.AddContent(28, "Yes")));
                windowContent.CloseComponent();
                windowContent.AddMarkupContent(29, "\n        ");
                windowContent.OpenComponent<TelerikButton>(30);
                windowContent.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelClearConfigSetup));
                windowContent.AddComponentParameter(32, "ThemeColor", "primary");
                windowContent.AddAttribute(33, "ChildContent", (RenderFragment)(no => no.AddContent(34, "No")));
                windowContent.CloseComponent();
                windowContent.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Only opens the confirmation window; nothing is cleared until Yes runs
        /// ConfirmClearConfigSetup.
        /// </summary>
        private void OnClearConfigSetupClick()
        {
            _showConfirmDialog = true;
        }

        private async Task ConfirmClearConfigSetup()
        {
            // The flag is cleared before the await, so the window is already hidden while the
            // clear runs, and it stays closed if ClearConfigSetup throws, in which case no success
            // message is shown.
            _showConfirmDialog = false;
            await ConfigSetupRepository.ClearConfigSetup();
            _messageBox?.ShowSuccess("Config setup options have been cleared");
        }

        /// <summary>
        /// Closes the window without calling the repository.
        /// </summary>
        private void CancelClearConfigSetup()
        {
            _showConfirmDialog = false;
        }
    }
}
