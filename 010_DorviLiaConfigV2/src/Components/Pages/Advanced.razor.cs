/*
 * Blazor page at "advanced" that decides whether on-prem components and dev tools show and
 * displays the software version. Initialization computes both flags, then subscribes to config
 * deployments so each deploy recomputes them from the new config; Dispose removes that
 * subscription.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Advanced;
using DorviLia.ConfigV2.Components.Control;
using DorviLia.ConfigV2.Components.DevTools;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library.Log;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("advanced")]
[Microsoft.AspNetCore.Components.Layout(typeof(ConfigV2.Components.Layout.MainLayout))]
public partial class Advanced : ComponentBase, IDisposable
{
    private string _softwareVersion = "N/A";
    private bool _showOnPremRelatedComponents;
    private bool _showDevTools;

    [Inject] private ConfigNotificationService ConfigNotificationService { get; set; } = null!;
    [Inject] private AppConfigHelper AppConfigHelper { get; set; } = null!;
    [Inject] private ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        _showOnPremRelatedComponents = await FeatureVisibilityService.ShouldShowOnPremFeaturesAsync();
        // The development-content setting short-circuits the check, so the async dev-tools lookup
        // is awaited only when that setting is false.
        _showDevTools = AppConfigHelper.ShowDevelopmentContent() || await FeatureVisibilityService.ShouldShowDevToolsAsync();
        _softwareVersion = ReadSoftwareVersion();
        ConfigNotificationService.OnConfigDeployed += OnConfigDeployed;
    }

    /// <summary>
    /// This may be raised outside the renderer's context, hence InvokeAsync; flags come from the
    /// deployed config synchronously rather than the async lookups.
    /// </summary>
    private void OnConfigDeployed(FullConfig config)
    {
        _showOnPremRelatedComponents = FeatureVisibilityService.ShouldShowOnPremFeatures(config);
        _showDevTools = AppConfigHelper.ShowDevelopmentContent() || FeatureVisibilityService.ShouldShowDevTools(config);
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Without unsubscribing, the service's event keeps referencing this page and keeps calling
        // its handler after disposal.
        ConfigNotificationService.OnConfigDeployed -= OnConfigDeployed;
    }

    private static string ReadSoftwareVersion()
    {
        StaticVersionInfo version = ProgramVersion.Version;
        return version.GetVersion();
    }
}
