/*
 * Runs the Google Calendar connection form: field edits mark the connection as not connected and
 * notify the parent, and a browser OAuth flow started through JS interop returns a code that is
 * exchanged for a refresh token. StartGoogleAuthorization creates a random state and a
 * DotNetObjectReference. The script calls OnGoogleAuthorizationCompleted back with that state, and
 * CompleteGoogleAuthorization then takes the matching callback result from GoogleOAuthStateStore.
 * ValidateForm checks annotations, finishes a pending authorization when no refresh token is held,
 * and tests the credentials before it sets Connected. _oauthState and _dotNetObjectReference are
 * shared by these methods and released by ClearGoogleAuthorizationState and DisposeAsync.
 */
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.BaseComponents;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Google
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class GoogleCalendarForm : ComponentBase, ICalendarForm, IAsyncDisposable
    {
        [Inject] private IJSRuntime Js { get; set; } = default!;
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private GoogleOAuthStateStore GoogleOAuthStateStore { get; set; } = default!;
        [Inject] private GoogleRefreshTokenFetcher GoogleRefreshTokenFetcher { get; set; } = default!;
        [Inject] private IGoogleConnectionTestHelper GoogleConnectionTestHelper { get; set; } = default!;
        [Inject] private ILogger<GoogleCalendarForm> Logger { get; set; } = default!;

        /// <summary>
        /// Besides the markup, this flag gates CanStartAuthorization, so a read-only form cannot
        /// start the OAuth flow.
        /// </summary>
        [Parameter] public bool Editable { get; set; } = true;
        /// <summary>
        /// The form writes straight into this object, so the parent sees every change through the
        /// same instance.
        /// </summary>
        [Parameter, EditorRequired]
        public GoogleCalendarWithUserAccount GoogleConnection { get; set; } = default!;
        [Parameter]
        public EventCallback OnFormFieldChanged { get; set; }
        /// <summary>
        /// The event args are ignored; any change is simply forwarded to the parent.
        /// </summary>
        private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
        {
            await OnFormFieldChanged.InvokeAsync();
        }
        /// <summary>
        /// Resetting Connected forces ValidateForm to test the credentials again before the
        /// connection counts as connected.
        /// </summary>
        private void OnClientSecretUpdate(string value)
        {
            GoogleConnection.ClientSecret = value;
            GoogleConnection.Connected = false;
            OnFormFieldChanged.InvokeAsync();
        }
        private void OnRefreshTokenUpdate(string value)
        {
            GoogleConnection.RefreshToken = value;
            GoogleConnection.Connected = false;
            OnFormFieldChanged.InvokeAsync();
        }

        /// <summary>
        /// For example, a ClientId of "abc" with a ClientSecret of "   " gives false, because a
        /// value made only of whitespace counts as missing.
        /// </summary>
        private bool CanStartAuthorization =>
            Editable &&
            !string.IsNullOrWhiteSpace(GoogleConnection.ClientId) &&
            !string.IsNullOrWhiteSpace(GoogleConnection.ClientSecret);

        private async Task StartGoogleAuthorization()
        {
            if (!CanStartAuthorization)
            {
                _messageBox?.ShowError("Client ID and Client Secret are required before starting Google authorization.");
                return;
            }

            // Clearing first drops any earlier flow, so a late callback carrying the old state
            // fails the check in OnGoogleAuthorizationCompleted.
            await ClearGoogleAuthorizationState();

            // The "N" format gives 32 hex digits without hyphens. The same value goes into the
            // authorization URL and to the script, so the callback can be matched to this flow.
            _oauthState = Guid.NewGuid().ToString("N");
            _dotNetObjectReference?.Dispose();
            _dotNetObjectReference = DotNetObjectReference.Create(this);

            var authorizationUrl = GoogleRefreshTokenFetcher.CreateAuthorizationUrl(
                GoogleConnection,
                GetRedirectUri(),
                _oauthState);

            // The script gets the object reference so it can call OnGoogleAuthorizationCompleted
            // when the popup flow ends.
            await Js.InvokeVoidAsync("googleOAuthInterop.startAuthorization", _dotNetObjectReference, authorizationUrl, _oauthState);
            _messageBox?.ShowSuccess("Google authorization opened. This page will update when authorization is complete.");
        }

        /// <summary>
        /// Returns true only when a refresh token was obtained. A callback error or a missing code
        /// clears the flow, but when no result is stored yet the state is kept so a later call can
        /// try again.
        /// </summary>
        private async Task<bool> CompleteGoogleAuthorization()
        {
            if (string.IsNullOrWhiteSpace(_oauthState))
            {
                _messageBox?.ShowError("Start Google authorization before getting the refresh token.");
                return false;
            }

            if (!GoogleOAuthStateStore.TryConsume(_oauthState, out var callbackResult))
            {
                _messageBox?.ShowError("Google authorization has not completed yet.");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(callbackResult.Error))
            {
                // Prefers the readable description and falls back to the OAuth error code.
                var errorMessage = callbackResult.ErrorDescription ?? callbackResult.Error;
                _messageBox?.ShowError("Google authorization failed: " + errorMessage);
                await ClearGoogleAuthorizationState();
                return false;
            }

            if (string.IsNullOrWhiteSpace(callbackResult.Code))
            {
                _messageBox?.ShowError("Google authorization completed without an authorization code.");
                await ClearGoogleAuthorizationState();
                return false;
            }

            try
            {
                var (refreshToken, email) = await GoogleRefreshTokenFetcher.ExchangeCodeForRefreshTokenAsync(
                    GoogleConnection,
                    callbackResult.Code,
                    GetRedirectUri());

                // Connected stays false, so the new token must still pass the test in
                // ValidateForm.
                GoogleConnection.RefreshToken = EncryptionHelper.Encrypt(refreshToken);
                GoogleConnection.Email = email;
                GoogleConnection.Connected = false;
                await ClearGoogleAuthorizationState();
                await OnFormFieldChanged.InvokeAsync();
                _messageBox?.ShowSuccess("Refresh token received from Google. Please save to finish setting up Google Calendar Integration");
                return true;
            }
            catch (Exception ex)
            {
                _messageBox?.ShowError("Failed to get Google refresh token: " + ex.Message);
                Logger.JalviviaError(ex, "Failed to get Google refresh token: " + ex.Message, methodname: nameof(CompleteGoogleAuthorization));
                return false;
            }
        }

        /// <summary>
        /// Called from JavaScript through the DotNetObjectReference. A state that doesn't match the
        /// current _oauthState, for example after a restart or clear, is ignored.
        /// </summary>
        [JSInvokable]
        public async Task OnGoogleAuthorizationCompleted(string state, bool success)
        {
            if (state != _oauthState)
            {
                return;
            }

            _messageBox?.ShowSuccess(success ? "Google authorization completed. Getting refresh token." : "Google authorization failed. Reading Google error details.");
            // Runs even when success is false, because the error details come from the stored
            // callback result.
            await CompleteGoogleAuthorization();
            // InvokeAsync moves the re-render onto the component's synchronization context,
            // because this call arrives from JS interop.
            await InvokeAsync(StateHasChanged);
        }

        private async Task ClearGoogleAuthorizationState()
        {
            // The state is copied before nulling so the interop dispose still gets it. Nulling
            // first makes any callback that arrives meanwhile fail the state check.
            var state = _oauthState;
            _oauthState = null;
            if (!string.IsNullOrWhiteSpace(state))
            {
                await Js.InvokeVoidAsync("googleOAuthInterop.dispose", state);
            }
            _dotNetObjectReference?.Dispose();
            _dotNetObjectReference = null;
        }

        /// <summary>
        /// OAuth requires the code exchange to use the same redirect URI as the authorization
        /// request, so both calls use this method. BaseUri ends in a slash, so a base of "/app/"
        /// resolves to "/app/google-oauth-callback".
        /// </summary>
        private string GetRedirectUri()
        {
            var baseUri = new Uri(NavigationManager.BaseUri);
            return new Uri(baseUri, "google-oauth-callback").ToString();
        }

        /// <summary>
        /// Steps run in order: annotation check, then token acquisition if needed, then a live
        /// credential test. Any failure stops the sequence and returns false.
        /// </summary>
        public async Task<bool> ValidateForm()
        {

            if (!GoogleConnection.ValidateUsingDataAnnotations())
            {
                var validationResult = GoogleConnection.ValidationResult();

                _messageBox?.ShowValidationFeedback(validationResult);

                return false;
            }

            if (string.IsNullOrWhiteSpace(GoogleConnection.RefreshToken))
            {
                // With no token stored, this tries to finish a pending flow; if no flow was
                // started, it fails with a message.
                var authorized = await CompleteGoogleAuthorization();
                if (!authorized)
                {
                    return false;
                }
            }

            var testResult = await GoogleConnectionTestHelper.TestGoogleCredentials(GoogleConnection);

            if (!testResult.ConnectionSuccess)
            {
                _messageBox?.ShowError(testResult.SimpleErrorMessage);
                Logger.JalviviaError(testResult.FullException, testResult.ErrorMessage, methodname: nameof(ValidateForm));
                return false;
            }

            // This is the only place Connected becomes true, and only after a successful test.
            GoogleConnection.Connected = true;

            _messageBox?.ShowSuccess("Google calendar connection tested successfully.");
            return true;
        }

        /// <summary>
        /// Every use is null-conditional, so messages are silently skipped while no box is
        /// attached.
        /// </summary>
        private VeldelorMessageBox? _messageBox;
        /// <summary>
        /// Null when no authorization flow is in progress.
        /// </summary>
        private string? _oauthState;
        private DotNetObjectReference<GoogleCalendarForm>? _dotNetObjectReference;

        public async ValueTask DisposeAsync()
        {
            // Tells the script to drop its handlers for an unfinished flow before the object
            // reference is released.
            if (!string.IsNullOrWhiteSpace(_oauthState))
            {
                await Js.InvokeVoidAsync("googleOAuthInterop.dispose", _oauthState);
            }
            _dotNetObjectReference?.Dispose();
        }
    }
}
