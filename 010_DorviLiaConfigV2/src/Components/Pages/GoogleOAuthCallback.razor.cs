/*
 * Handles the browser redirect that carries Google OAuth query values (state, code, error,
 * error_description). On the first parameter set it stores those values in GoogleOAuthStateStore
 * under the state key and sets a success or failure title and message. After the next render it
 * calls the JavaScript function googleOAuthInterop.notifyCallback once with the state and a
 * success flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Helpers;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Authorize(Policy = "ConfigAccess")]
    [Route("google-oauth-callback")]
    [Layout(typeof(MainLayout))]
    public class GoogleOAuthCallback : ComponentBase
    {
        [Inject] private IJSRuntime Js { get; set; } = null!;
        [Inject] private GoogleOAuthStateStore GoogleOAuthStateStore { get; set; } = null!;
        [SupplyParameterFromQuery(Name = "state")] public string? State { get; set; }
        [SupplyParameterFromQuery(Name = "code")] public string? Code { get; set; }
        [SupplyParameterFromQuery(Name = "error")] public string? Error { get; set; }
        [SupplyParameterFromQuery(Name = "error_description")] public string? ErrorDescription { get; set; }

        /// <summary>
        /// _handled limits processing to one pass per component instance, even if parameters are
        /// set again.
        /// </summary>
        private bool _handled;
        /// <summary>
        /// This flag is raised only after a result has been stored, and OnAfterRenderAsync clears
        /// it, so the JavaScript notification is sent at most once.
        /// </summary>
        private bool _notifyOriginalTab;
        private string _title = "Google authorization";
        private string _message = "Processing Google authorization.";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, _title);
            }));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "k-d-flex k-flex-column k-gap-4");
            builder.OpenElement(6, "h1");
            builder.AddContent(7, _title);
            builder.CloseElement();
            builder.OpenElement(9, "p");
            builder.AddContent(10, _message);
            builder.CloseElement();
            builder.CloseElement();
        }
    
        protected override void OnParametersSet()
        {
            if (_handled) return;
            _handled = true;

            // Without a state key nothing can be stored, so the page shows a failure and sends no
            // notification.
            if (string.IsNullOrWhiteSpace(State))
            {
                _title = "Google authorization failed";
                _message = "Missing Google OAuth state.";
                return;
            }

            // The result is stored whether or not Error is set, so whoever reads the store
            // receives the error as well as a code.
            GoogleOAuthStateStore.Store(State, new GoogleOAuthCallbackResult
            {
                Code = Code,
                Error = Error,
                ErrorDescription = ErrorDescription
            });

            _notifyOriginalTab = true;
            // Success is decided only by whether Error is empty; an empty Code still counts as
            // complete.
            _title = string.IsNullOrWhiteSpace(Error) ? "Google authorization complete" : "Google authorization failed";
            _message = string.IsNullOrWhiteSpace(Error)
                ? "This tab will close automatically. If it stays open, you can close it and return to the configuration page."
                : "Google returned an error: " + (ErrorDescription ?? Error) + ". You can close this tab and return to the configuration page.";
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_notifyOriginalTab || string.IsNullOrWhiteSpace(State))
            {
                return;
            }

            // The flag is cleared before the await, so a render that happens during the interop
            // call cannot trigger a second notification.
            _notifyOriginalTab = false;
            await Js.InvokeVoidAsync("googleOAuthInterop.notifyCallback", State, string.IsNullOrWhiteSpace(Error));
        }
    }
}
