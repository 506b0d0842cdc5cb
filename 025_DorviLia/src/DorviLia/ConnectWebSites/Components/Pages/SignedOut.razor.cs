/*
 * Renders the signed-out notice inside a themed shell and loads that theme after the first render.
 * The theme id comes from a session-storage entry that StaticMeetingsPage writes. This page reads
 * it, loads the theme colors and logo through the theme service, then clears the entry so it is
 * used once. The first render shows empty CSS variables and the header's default logo, and
 * StateHasChanged redraws the page with the loaded values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.ConnectWebSites.Components.CustomComponents;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.ConnectWebSites.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Components.Pages
{
    [Route("/SignedOut")]
    [SignedOut.InteractiveServerRenderMode]
    public class SignedOut : ComponentBase
    {
        [Inject]
        private ILogger<SignedOut> _logger { get; set; } = null!;

        [Inject]
        private IThemeStateService ThemeStateService { get; set; } = null!;

        [Inject]
        private IBelnoRixtectedSessionStorage SessionStorage { get; set; } = null!;

        /// <summary>
        /// Stays null until loading succeeds. The render uses null-conditional access, so the first
        /// pass emits empty color variables.
        /// </summary>
        private QuickConnectTheme _loadedTheme = null!;

        private string _themeId = "";
        private string _logo = null!;
        private bool _hasLoadedTheme = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "veldelor-bg-primary main");
            builder.AddAttribute(2, "style", $"--background-color: {_loadedTheme?.BackgroundColor}; --font-color: {_loadedTheme?.FontColor}; --accent-color: {_loadedTheme?.AccentColor}");
            builder.OpenComponent<VeldelorHeader>(3);
            builder.AddComponentParameter(4, "LogoOverride", _logo);
            builder.AddComponentParameter(5, "ShouldHideSignOutIcon", true);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\n  ");
            builder.AddMarkupContent(7, "<div class=\"card-container\"><h3>You have been signed out.</h3></div>");
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Loading runs once per component instance, and every later render returns here.
            if (!firstRender || _hasLoadedTheme)
                return;
            try
            {
                _themeId = await SessionStorage.GetAsync<string>(ProtectedSessionStoreKeys.KeySignedOutThemeId) ?? "";
                _loadedTheme = await ThemeStateService.GetTheme(_themeId);
                _logo = await ThemeStateService.GetLogo(_themeId);
                _logger.JalviviaDebug($"Loaded theme and logo for signed-out page, themeId: {_themeId}, logo length: {_logo?.Length ?? 0}, BackgroundColor: {_loadedTheme?.BackgroundColor}, FontColor: {_loadedTheme?.FontColor}, AccentColor: {_loadedTheme?.AccentColor}");
                // Once the entry is cleared, a later visit with no new id stored reads null and
                // falls back to an empty theme id.
                await SessionStorage.SetAsync<string>(ProtectedSessionStoreKeys.KeySignedOutThemeId, null!);
                _hasLoadedTheme = true;
                StateHasChanged();
            }
            catch (Exception e)
            {
                // A failure leaves _hasLoadedTheme false and the page unthemed. If it happened
                // before the clear, the stored id remains for the next visit.
                _logger.JalviviaWarning($"Failed to load theme and logo for signed-out page, " + e.Message);
            }
        }

        /// <summary>
        /// Applies the interactive server render mode to this page through the attribute on the
        /// class.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
