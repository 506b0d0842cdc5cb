/*
 * Reports browser activity for the signed-in session to InactivityTrackingService. On
 * initialization it reads the user's "sid" claim; after the first render, and only when that id
 * exists, it imports a JavaScript module and calls its start function with a reference to this
 * component, keeping the returned subscription. The script then calls NotifyUserActivity, which
 * records activity for the session id. DisposeAsync tears the script side down and may run while
 * setup is still awaiting.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using DorviLia.ConfigV2.Services;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class UserActivityMonitor : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

        [Inject]
        private InactivityTrackingService CircuitActivityService { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        private IJSObjectReference? _module;
        private IJSObjectReference? _subscription;
        private DotNetObjectReference<UserActivityMonitor>? _dotNetReference;
        private bool _disposed;
        private string? _sessionId;

        protected override async Task OnInitializedAsync()
        {
            var authenticationState = await AuthenticationStateProvider.GetAuthenticationStateAsync();

            if (authenticationState.User.Identity?.IsAuthenticated == true)
            {
                _sessionId = authenticationState.User.FindFirst("sid")?.Value;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Setup runs once, after the first render, when JavaScript interop calls can be made;
            // without a session id there is nothing to record, so no script is loaded.
            if (!firstRender || _disposed || string.IsNullOrWhiteSpace(_sessionId))
            {
                return;
            }

            try
            {
                _module = await Js.InvokeAsync<IJSObjectReference>("import", NavigationManager.ToAbsoluteUri("js/user-activity.js").ToString());
                // Disposal may have run during the import await; returning here avoids starting a
                // subscription, and the finally block then disposes the module just assigned.
                if (_disposed)
                {
                    return;
                }

                _dotNetReference = DotNetObjectReference.Create(this);
                _subscription = await _module.InvokeAsync<IJSObjectReference>("start", _dotNetReference);
            }
            catch (JSDisconnectedException)
            {
                // The circuit can disconnect while this component is initializing.
            }
            finally
            {
                if (_disposed)
                {
                    await DisposeAsync();
                }
            }
        }

        [JSInvokable]
        public bool NotifyUserActivity()
        {
            // Returns false once disposed or without a session id; otherwise the service's result
            // goes back to the script.
            if (_disposed || _sessionId is null)
            {
                return false;
            }

            return CircuitActivityService.RecordActivity(_sessionId);
        }

        public async ValueTask DisposeAsync()
        {
            _disposed = true;

            // Fields are copied and cleared before any await, so a second DisposeAsync call, such
            // as the one from OnAfterRenderAsync, finds nothing left to release.
            var subscription = _subscription;
            var module = _module;
            var dotNetReference = _dotNetReference;
            _subscription = null;
            _module = null;
            _dotNetReference = null;

            try
            {
                if (subscription is not null)
                {
                    await subscription.InvokeVoidAsync("dispose");
                    await subscription.DisposeAsync();
                }

                if (module is not null)
                {
                    await module.DisposeAsync();
                }
            }
            catch (JSDisconnectedException)
            {
                // The circuit has already disconnected, so there is nothing left to clean up.
            }
            finally
            {
                // Released in finally so the .NET reference is freed even when the circuit has
                // already disconnected.
                dotNetReference?.Dispose();
            }
        }
    }
}
