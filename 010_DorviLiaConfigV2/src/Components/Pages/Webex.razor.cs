/*
 * Edits the Webex integration part of the saved full configuration and offers buttons to activate,
 * resynchronize or remove it. OnInitializedAsync loads the config while _loading shows a spinner.
 * WebexForm then renders the integration settings, with this page's action buttons passed in as a
 * fragment. Each action changes _config in memory and ends in SaveAndDeploy, which sends the whole
 * config and reports failures through the message box. The form and message box references are
 * captured during rendering, so the handlers check them for null before use.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Webex;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers.WebexConnectionProvider;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library.Log.ModernLog;
using System.ComponentModel.DataAnnotations;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.BlazorComponentLibrary.Icons;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Route("webex")]
    [Authorize(Policy = "ConfigAccess")]
    [Layout(typeof(MainLayout))]
    public class Webex : ComponentBase
    {
        [Inject] private IWebexConnectionFactory WebexConnectionFactory { get; set; } = default!;
        [Inject] private ILogger<Webex> Logger { get; set; } = default!;

        [Inject] private IConfigV2RepoService configRepo { get; set; } = null!;

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, and only once _config is loaded,
        /// because the form renders only then.
        /// </summary>
        private WebexForm? _webexFormRef;

        /// <summary>
        /// Null until the first render, which is why every call on it uses the null-conditional
        /// operator.
        /// </summary>
        private VeldelorMessageBox? _veldelorMessageBox;

        /// <summary>
        /// Null until loading succeeds; if loading fails it stays null and the page shows only the
        /// message box.
        /// </summary>
        private FullConfig? _config;

        private bool _loading;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Rendered before the loading check so error and progress messages can appear in every
            // state, including while loading.
            builder.OpenComponent<VeldelorMessageBox>(0);
            builder.AddComponentReferenceCapture(1, value => _veldelorMessageBox = (VeldelorMessageBox)value);
            builder.CloseComponent();

            if (_loading)
            {
                builder.OpenComponent<LoadingBox>(2);
                builder.CloseComponent();
                return;
            }

            if (_config != null)
            {
                builder.OpenComponent<WebexForm>(3);
                builder.AddComponentParameter(4, "WebexIntegrationConfig", _config.WebexIntegration);
                // Lets the form ask this page to re-render, which also rebuilds the
                // IntegrationActions fragment the form displays.
                builder.AddComponentParameter(5, "OnTabChanged", EventCallback.Factory.Create(this, RefreshState));
                builder.AddAttribute(6, "IntegrationActions", (RenderFragment)RenderIntegrationActions);
                builder.AddComponentReferenceCapture(28, value => _webexFormRef = (WebexForm)value);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Connected exactly true gives "synchronize" and "remove" buttons. Any other value gives a
        /// single "activate" button.
        /// </summary>
        private void RenderIntegrationActions(RenderTreeBuilder builder)
        {
            // The null-forgiving operator relies on this fragment being handed to WebexForm only
            // when _config is non-null.
            if (_config!.WebexIntegration.Connected == true)
            {
                builder.OpenComponent<TelerikButton>(7);
                builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(TriggerResyncAndSave)));
                builder.AddComponentParameter(9, "Icon", SkyIcon.WebexIcon);
                builder.AddComponentParameter(10, "ThemeColor", "primary");
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(12, "\n          Synchronize devices with Webex\n        ")));
                builder.CloseComponent();
                builder.AddMarkupContent(13, "\n        ");
                builder.OpenComponent<TelerikButton>(14);
                builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Deactivate)));
                builder.AddComponentParameter(16, "ThemeColor", "tertiary");
                builder.AddComponentParameter(17, "Icon", SvgIcon.Unlink);
                builder.AddComponentParameter(18, "Size", "lg");
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(20, "\n          Remove Integration\n        ")));
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<TelerikButton>(21);
            builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Activate)));
            builder.AddComponentParameter(23, "ThemeColor", "primary");
            builder.AddComponentParameter(24, "Icon", SvgIcon.Link);
            builder.AddComponentParameter(25, "Size", "lg");
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(27, "\n          Activate Integration\n        ")));
            builder.CloseComponent();
        }

        /// <summary>
        /// _loading is set before the await so the first render shows LoadingBox. It is cleared
        /// after both success and failure, so the page never stays on the spinner.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _loading = true;
            try
            {
                _config = await configRepo.GetSavedConfig();
            }
            catch (Exception ex)
            {
                _veldelorMessageBox?.ShowError($"Failed to load the config. {ex.Message}", "", true);
            }
            _loading = false;
        }

        /// <summary>
        /// Order is form activation, then device resync, then save. An exception from the form
        /// skips the save and is only logged, not shown. A resync failure is caught inside
        /// TriggerResync, so the save still runs.
        /// </summary>
        private async Task Activate()
        {
            if (_webexFormRef != null && _config != null)
            {
                try
                {
                    await _webexFormRef.Activate(_config.WebexIntegration.UsingManifestFile);

                    await TriggerResync();

                    await SaveAndDeploy();
                }
                catch (Exception ex)
                {
                    Logger.JalviviaError(ex, $"Failed to activate workspace integration: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Clears the activation code, client id, secret and refresh token, and marks the
        /// integration disconnected before saving. If the save fails, the page still shows the
        /// disconnected state while the stored config keeps the old one. StateHasChanged then swaps
        /// the buttons to "activate".
        /// </summary>
        private async Task Deactivate()
        {
            if (_config == null)
            {
                return;
            }

            _config.WebexIntegration.ActivationCode = "";
            _config.WebexIntegration.Connected = false;
            _config.WebexIntegration.webexClientSecret = null;
            _config.WebexIntegration.webexClientId = null;
            _config.WebexIntegration.refreshToken = null;

            await SaveAndDeploy();
            StateHasChanged();
        }

        /// <summary>
        /// Sends the whole config, with empty strings for the two extra arguments. All exceptions
        /// are shown and swallowed, so callers continue normally after a failed save.
        /// OutdatedException means the loaded data is stale and the page needs a refresh.
        /// </summary>
        private async Task SaveAndDeploy()
        {
            if (_config != null)
            {
                try
                {
                    await configRepo.SaveAndDeploy(_config, "", "");
                }
                catch (OutdatedException)
                {
                    _veldelorMessageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.", "", true);
                }
                catch (ValidationException ex)
                {
                    _veldelorMessageBox?.ShowError($"Validation failed: {ex.Message}", "", true);
                }
                catch (Exception ex)
                {
                    _veldelorMessageBox?.ShowError($"Failed to save: {ex.Message}", "", true);
                }
            }
        }

        /// <summary>
        /// The save always runs, even after a failed resync, because TriggerResync handles its own
        /// errors.
        /// </summary>
        private async Task TriggerResyncAndSave()
        {
            await TriggerResync();
            await SaveAndDeploy();
        }

        private async Task TriggerResync()
        {
            if (_config != null)
            {
                try
                {
                    _veldelorMessageBox?.ShowLoading("Resyncing with Webex Workspace");
                    // A new connection is created per resync, using the stored client credentials,
                    // refresh token and the isFedramp flag.
                    var resyncResult = await WebexConnectionFactory.Create().GetWebexDevices(_config.WebexIntegration.webexClientId, _config.WebexIntegration.webexClientSecret, _config.WebexIntegration.refreshToken, null, _config.WebexIntegration.isFedramp);
                    // A null result leaves VideoSystems untouched, yet the success message below
                    // is still shown.
                    if(resyncResult != null)
                    {
                        // Cast throws if any returned item is not a VideoSystemVM; the catch below
                        // then reports it as a fetch failure.
                        var result = resyncResult.Cast<VideoSystemVM>().ToList();
                        WebexResyncHelper.Resync(_config.VideoSystems, result);
                    }
                    _veldelorMessageBox?.ShowSuccess("Successfully synced devices with Webex Workspace");
                }
                catch (Exception ex)
                {
                    var error = $"Failed to fetch Webex Devices: {ex.Message}";
                    _veldelorMessageBox?.ShowError(error, "", true);
                    Logger.JalviviaError(error);
                }
            }
        }

        /// <summary>
        /// Public so it can serve as the form's OnTabChanged callback target.
        /// </summary>
        public void RefreshState()
        {
            StateHasChanged();
        }
    }
}
