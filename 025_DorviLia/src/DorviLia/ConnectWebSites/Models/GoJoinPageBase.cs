/*
 * Base for Blazor join pages: per-page state fields, injected services and helpers that read the
 * call context. Whether the call exists and the caller's device vendor, SIP REFER support and
 * tenant come from the call state notifier's latest heartbeat. Feature checks reuse that tenant,
 * either for an Unleash flag or for a cached tenant setting. EnsureSignedOutThemeIdSavedAsync
 * stores the route tenant in session storage once.
 */
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.ConnectWebSites.Publishers;
using DorviLia.ConnectWebSites.Services;
using Unleash;

namespace DorviLia.ConnectWebSites.Models;

public abstract class GoJoinPageBase : ComponentBase
{
    [Parameter]
    public string CallId { get; set; } = "";

    [Parameter]
    public string TenantId { get; set; } = "";

    /// <summary>
    /// These defaults stay until a heartbeat overwrites them; "Other" is the vendor when none is
    /// known.
    /// </summary>
    protected string _deviceVendor = "Other";
    protected string _tenantId = string.Empty;
    protected string _logo;
    protected bool _hasLoadedTheme;
    protected QuickConnectTheme _loadedTheme;
    protected bool _hasFetchedMeetings;
    protected bool _isJoinByIdAndPasswordFeatureEnabled;
    protected Task<List<DorviliaCalendarMeetingInfo>> meetingsFromCalendarTask;
    protected bool _supportsRefer;
    protected bool _authenticated;

    [Inject]
    protected GoConfig GoConfig { get; set; } = null!;

    [Inject]
    protected NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    protected IBelnoRixtectedSessionStorage SessionStorage { get; set; }

    [Inject]
    protected ISplashScreenPublisher SplashScreenPublisher { get; set; }

    [Inject]
    protected IThemeStateService ThemeStateService { get; set; }

    [Inject]
    protected ICallStateNotifier CallStateNotifier { get; set; }

    [Inject]
    protected IGraphCalendarMeetingsFetcher GraphFetcher { get; set; }

    [Inject]
    protected SynergyMeetingInfoHelper MeetingInfoHelper { get; set; }

    [Inject]
    protected IUnleash Unleash { get; set; }

    [Inject]
    protected DorviLia.FC.Library.Services.ITenantSettingsCachingService TenantSettingsCachingService { get; set; } = null!;

    protected bool CallExists()
    {
        // A blank CallId counts as no call, without asking the notifier.
        if (string.IsNullOrWhiteSpace(CallId))
        {
            return false;
        }

        return CallStateNotifier.IsCallActive(CallId);
    }

    protected void UpdateCallContextFromHeartbeat()
    {
        if (string.IsNullOrWhiteSpace(CallId))
        {
            return;
        }

        CallMonitorDataClass? latestHeartbeat = CallStateNotifier.GetLatestHeartbeat(CallId);
        // With no heartbeat the earlier values stay, including an empty _tenantId.
        if (latestHeartbeat != null)
        {
            _deviceVendor = latestHeartbeat.CallerDeviceVendor;
            _supportsRefer = latestHeartbeat.CallerSupportsSipRefer;
            _tenantId = latestHeartbeat.TenantId;
        }
    }

    protected bool IsUnleashFlagEnabled(string flag)
    {
        if (string.IsNullOrWhiteSpace(CallId))
        {
            return false;
        }

        // _tenantId is refreshed first so the flag is evaluated for the heartbeat's tenant, passed
        // as connectTenantId. With no heartbeat that value may be empty.
        UpdateCallContextFromHeartbeat();
        var unleashContext = new UnleashContext
        {
            Properties = new Dictionary<string, string> { ["connectTenantId"] = _tenantId }
        };

        return Unleash.IsEnabled(flag, unleashContext);
    }

    protected async Task<bool> IsJoinByIdAndPasswordEnabledAsync()
    {
        UpdateCallContextFromHeartbeat();
        // The heartbeat tenant wins over the route TenantId. A heartbeat "t1" and route "t2" gives
        // "t1"; a blank heartbeat tenant falls back to "t2"; both blank returns false.
        string effectiveTenantId = !string.IsNullOrWhiteSpace(_tenantId) ? _tenantId : TenantId;
        if (string.IsNullOrWhiteSpace(effectiveTenantId))
        {
            return false;
        }

        return TenantSettingsCachingService.GetIsJoinByIdAndPasswordEnabled(effectiveTenantId, "show-join-by-id-and-password");
    }

    protected async Task EnsureSignedOutThemeIdSavedAsync()
    {
        if (string.IsNullOrWhiteSpace(TenantId))
        {
            return;
        }

        // Only the first tenant seen in the session is stored. Later calls with another TenantId
        // keep the saved value, and a missing key reads as null.
        var signedOutThemeId = await SessionStorage.GetAsync<string>(ProtectedSessionStoreKeys.KeySignedOutThemeId);
        if (string.IsNullOrWhiteSpace(signedOutThemeId))
        {
            await SessionStorage.SetAsync(ProtectedSessionStoreKeys.KeySignedOutThemeId, TenantId);
        }
    }
}
