/*
 * A Blazor page loads the saved configuration, sends the user to home when
 * ShouldShowOnPremFeatures rejects it, and lets them change two Cisco video system settings. Each
 * change builds a full settings record from the new value plus the other current value.
 * SaveSettingsAsync then deploys it with the config's freshness token and, on success, updates the
 * local copy. Failures are shown through _error rather than thrown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Services;
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Layout(typeof(MainLayout))]
[Route("ciscovideosystems")]
public partial class CiscoVideoSystems : ComponentBase
{
    [Inject]
    private ILogger<CiscoVideoSystems> Logger { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; } = default!;

    [Inject]
    private IConfigV2RepoService ConfigRepo { get; set; } = default!;

    public record TlsVerifyOption(int Value, string Text);


    /// <summary>
    /// Maps each PushTlsVerify number (0, 1, 2) to the text shown for it.
    /// </summary>
    private static readonly TlsVerifyOption[] Options =
    [
        new(0, "Do not push TLS Verify"),
        new(1, "Push TLS Verify Off"),
        new(2, "Push TLS Verify On")
    ];

    private bool _available = true;

    private bool _loading = true;
    private FullConfig? _config;
    private bool _saving;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _config = await ConfigRepo.GetSavedConfig();
            // If loading throws, _config stays null, so every later save returns early.
            _available = FeatureVisibilityService.ShouldShowOnPremFeatures(_config);
            if (!_available)
            {
                Navigation.NavigateTo("home", forceLoad: false, replace: false);
            }
        }
        catch (Exception ex)
        {
            _error = "Failed to load Cisco Videosystems settings. Please refresh the page and try again.";
            Logger.LogError(ex, "Failed to load Cisco Videosystems settings");
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Carries over the current PreserveExistingBookings so that only the TLS setting changes.
    /// </summary>
    private Task SaveTlsVerifyAsync(int value) => SaveSettingsAsync(new CiscoVideoSystemsConfig()
    {
        PushTlsVerify = value,
        PreserveExistingBookings = _config?.CiscoVideoSystems.PreserveExistingBookings ?? false
    });

    private Task SavePreserveExistingBookingsAsync(bool value) => SaveSettingsAsync(new CiscoVideoSystemsConfig()
    {
        PushTlsVerify = _config?.CiscoVideoSystems.PushTlsVerify ?? 0,
        PreserveExistingBookings = value
    });

    private async Task SaveSettingsAsync(CiscoVideoSystemsConfig settings)
    {
        // Skips the save if nothing changed. For example, with PushTlsVerify 1 stored, choosing 1
        // again sends nothing. It also blocks a second save while one is in flight.
        if (!_available || _saving || _config is null ||
            (settings.PushTlsVerify == _config.CiscoVideoSystems.PushTlsVerify &&
             settings.PreserveExistingBookings == _config.CiscoVideoSystems.PreserveExistingBookings))
        {
            return;
        }

        _saving = true;
        _error = null;
        try
        {
            // The freshness token lets the repo reject a stale save with OutdatedException. The
            // returned token replaces the old one for the next save.
            var newFreshness = await ConfigRepo.SaveAndDeploy(settings, _config.DataFreshness);
            _config.DataFreshness = newFreshness;
            _config.CiscoVideoSystems = settings;
        }
        catch (OutdatedException)
        {
            // The local _config is left unchanged here, so the page still shows the last saved
            // values.
            _error = "Could not save because the configuration is outdated. Please refresh the page and try again.";
        }
        catch (Exception ex)
        {
            _error = "Failed to save Cisco Videosystems settings. Please try again.";
            Logger.LogError(ex, "Failed to save Cisco Videosystems settings");
        }
        finally
        {
            // Clearing the flag in finally means a failed save doesn't block later saves.
            _saving = false;
        }
    }
}
