/*
 * Watches one Blazor circuit per instance and forces a full-page navigation to the logout route
 * once the shared inactivity tracker reports the circuit's session expired. When an authenticated
 * circuit opens, the timeout is read from saved configuration, the sid claim is registered with
 * the tracker, and a one-second periodic timer drives a monitor loop. Expiry is checked on each
 * tick and again when the connection comes back up, but the redirect is issued only while
 * connected and once per connection. All flags are guarded by one lock. Disposal stops the timer,
 * unregisters the session and waits for the monitor.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Redirects connected Blazor circuits to the existing logout flow when their cookie session is inactive.
/// </summary>
public sealed class InactivityLogoutCircuitHandler(
    NavigationManager navigationManager,
    AuthenticationStateProvider authenticationStateProvider,
    InactivityTrackingService circuitActivityService,
    TimeProvider timeProvider,
    ILogger<InactivityLogoutCircuitHandler> logger, IConfigV2RepoService configRepo) : CircuitHandler, IAsyncDisposable
{
    private readonly NavigationManager _navigationManager = navigationManager;
    private readonly AuthenticationStateProvider _authenticationStateProvider = authenticationStateProvider;
    private readonly InactivityTrackingService _circuitActivityService = circuitActivityService;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly ILogger<InactivityLogoutCircuitHandler> _logger = logger;
    private readonly IConfigV2RepoService _configRepo=configRepo;
    private string? _sessionId;
    private string? _user;
    private readonly object _sync = new();
    private PeriodicTimer? _timer;
    private Task _monitorTask = Task.CompletedTask;
    private bool _connected;
    private bool _expired;
    private bool _logoutRequested;
    private bool _disposed;

    public override async Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        AuthenticationState authenticationState = await _authenticationStateProvider.GetAuthenticationStateAsync();
        if (authenticationState.User.Identity?.IsAuthenticated != true)
        {
            return;
        }
        TimeSpan timeout = await GetTimeoutFromConfig();
        // A configured value of 0 minutes turns off inactivity logout for this circuit.
        if (timeout == TimeSpan.Zero)
        {
            return;
        }

        lock (_sync)
        {
            // Covers a circuit that closed while the awaits above were running.
            if (_disposed)
            {
                return;
            }
            _user = authenticationState.User.FindFirst("preferred_username")?.Value;
            _sessionId = authenticationState.User.FindFirst("sid")?.Value;
            // With no sid the circuit is marked expired without registering or starting a timer,
            // so the next OnConnectionUpAsync redirects it to logout.
            if (string.IsNullOrWhiteSpace(_sessionId))
            {
                _logger.LogWarning("Authenticated circuit has no sid claim");
                _sessionId = null;
                _expired = true;
                return;
            }

            _circuitActivityService.Register(_sessionId, timeout);
            _timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _timeProvider);
            // Kept so DisposeAsync can await the monitor.
            _monitorTask = MonitorInactivityAsync(_timer);
        }
    }

    private async Task<TimeSpan> GetTimeoutFromConfig()
    {
        string? savedName = (await _configRepo.GetSavedConfig())?
            .AdvancedKeys?
            .FirstOrDefault(item =>
                string.Equals(item.Id, "configv2.inactivitytimeoutminutes", StringComparison.OrdinalIgnoreCase))
            ?.Name;

        // For example, "30" gives 30 minutes and "0" gives zero (disabled). "-5", "abc" or a
        // missing key falls back to the default.
        TimeSpan timeout = int.TryParse(savedName, NumberStyles.Integer, CultureInfo.InvariantCulture, out int configuredMinutes) && configuredMinutes >= 0
              ? TimeSpan.FromMinutes(configuredMinutes)
              : InactivityTrackingService.DefaultInactivityTimeout;
        return timeout;
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            _connected = true;
        }

        // Checks right after connecting, so an expiry reached while disconnected, or set for a
        // missing sid, is acted on.
        LogoutIfExpired();
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            _connected = false;
            // Cleared so that a logout navigation lost with the dropped connection is issued again
            // after reconnect.
            _logoutRequested = false;
        }

        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        return DisposeAsync().AsTask();
    }

    private async Task MonitorInactivityAsync(PeriodicTimer timer)
    {
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, ending the loop.
            while (await timer.WaitForNextTickAsync())
            {
                // Returns true whenever expired, even while disconnected, so the loop ends then
                // and a reconnect relies on OnConnectionUpAsync.
                if (LogoutIfExpired())
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to redirect an inactive circuit to logout");
        }
    }

    private void UpdateExpiration()
    {
        // _expired is never cleared once set.
        if (_sessionId is not null && _circuitActivityService.IsExpired(_sessionId))
        {
            _expired = true;
        }
    }

    private bool LogoutIfExpired()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return true;
            }

            UpdateExpiration();
            if (!_expired)
            {
                return false;
            }

            if (!_connected || _logoutRequested)
            {
                return true;
            }

            _logoutRequested = true;
        }
        // Navigation runs outside the lock. Setting _logoutRequested inside it keeps a second
        // concurrent caller from also navigating.
        _logger.JalviviaDebug($"Logging out {_user} after session inactivity");
        _navigationManager.NavigateTo("logout", forceLoad: true);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (!_disposed)
            {
                _disposed = true;
                _timer?.Dispose();
                if (_sessionId is not null)
                {
                    _circuitActivityService.Unregister(_sessionId);
                    _sessionId = null;
                }
            }
        }

        // Awaited outside the lock, since await is not allowed inside a lock. The monitor ends
        // either because the disposed timer stops its wait or because its next check sees
        // _disposed.
        await _monitorTask;
    }
}
