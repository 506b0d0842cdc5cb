/*
 * Lets the user edit the one-button-to-push settings of the saved config and deploy them. On load,
 * the page keeps the saved settings in `_config` and edits a deep clone of them, so unsaved edits
 * never touch the saved snapshot. Save sends the clone along with the freshness token and then
 * copies the clone back into the snapshot. Cancel re-clones the snapshot over the edits. A
 * downloaded macro bundle turns the emulator flag on in the snapshot and deploys it. A finished
 * wizard deploys a whole config and then goes to the devices page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.ConfigV2.Services;
using System.ComponentModel.DataAnnotations;
using Telerik.DataSource.Extensions;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Layout(typeof(Layout.MainLayout))]
[Route("clicktojoin")]
public partial class ClickToJoinPage : ComponentBase
{
    #region Injects
    [Inject]
    private IConfigV2RepoService configRepo { get; set; }

    [Inject]
    private NavigationManager navManager { get; set; }
    #endregion

    #region UI References
    private VeldelorMessageBox _messageBox;
    #endregion

    #region Variables
    private FullConfig? _config;

    /// <summary>
    /// Edited by the form and compared against `_config` to detect changes; it is replaced on load,
    /// save and cancel.
    /// </summary>
    private OneButtonToPushConfig _editingOneButtonToPushConfig = new();

    private bool _loading = false;
    #endregion

    #region Computed
    /// <summary>
    /// Compares hash codes, so the result depends on how the model implements `GetHashCode`; while
    /// `_config` is null, a null is compared with an int and this is true.
    /// </summary>
    private bool HasUnsavedChanges => _config?.OneButtonToPushConfig.GetHashCode() != _editingOneButtonToPushConfig.GetHashCode();
    private string _themeColor => HasUnsavedChanges ? "primary" : "base";
    #endregion

    #region LC Events
    protected override async Task OnInitializedAsync()
    {
        _loading = true;
        try {
            _config = await configRepo.GetSavedConfig();
            _editingOneButtonToPushConfig = _config.OneButtonToPushConfig.DeepClone();
        }
        catch (Exception ex) {
            // The null-conditional call skips the message when the box isn't bound.
            _messageBox?.ShowError("Failed to load the config. " + ex.Message, "", true);
        }

        _loading = false;
    }
    #endregion

    #region Event Handling
    private async Task OnMacroBundleDownloaded()
    {
        // Runs only when the flag is off, so repeated downloads don't redeploy.
        if (_config is not null && _config.OneButtonToPushConfig.EWSEmulatorEnabled == false) {
            try {
                _config.OneButtonToPushConfig.EWSEmulatorEnabled = true;
                // Saves the snapshot itself, not the editing copy; the returned freshness token is
                // kept for the next save.
                _config.DataFreshness = await configRepo.SaveAndDeploy(_config.OneButtonToPushConfig, _config.DataFreshness);
            }
            catch (OutdatedException) {
                _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.", "", true);
            }
            catch (ValidationException ex) {
                _messageBox?.ShowError("Validation failed: " + ex.Message, "", true);
            }
            catch (Exception ex) {
                _messageBox?.ShowError("Failed to save: " + ex.Message, "", true);
            }
        }
    }

    private async Task OnFormFieldChanged() {
        // Re-renders so `HasUnsavedChanges` and the theme color are evaluated again.
        await InvokeAsync(StateHasChanged);
    }

    private async Task Save()
    {
        if (_config is not null) {
            try {
                _config.DataFreshness = await configRepo.SaveAndDeploy(_editingOneButtonToPushConfig, _config.DataFreshness);
                // Clones instead of assigning, so later edits don't also change the snapshot and
                // hide themselves from the change check.
                _config.OneButtonToPushConfig = _editingOneButtonToPushConfig.DeepClone();
            }
            catch (OutdatedException) {
                _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.", "", true);
            }
            catch (ValidationException ex) {
                _messageBox?.ShowError("Validation failed: " + ex.Message, "", true);
            }
            catch (Exception ex) {
                _messageBox?.ShowError("Failed to save: " + ex.Message, "", true);
            }
        }
    }

    private Task Cancel()
    {
        if (_config is not null) {
            _editingOneButtonToPushConfig = _config.OneButtonToPushConfig.DeepClone();
        }
        return Task.CompletedTask;
    }

    private async Task OnWizardFinished(FullConfig configFromWizard)
    {
        try {
            // No freshness token is passed here, unlike the other saves.
            await configRepo.SaveAndDeploy(configFromWizard);
            navManager.NavigateTo(NavItems.Devices.Url);
        }
        catch (OutdatedException) {
            _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.", "", true);
        }
        catch (ValidationException ex) {
            _messageBox?.ShowError("Validation failed: " + ex.Message, "", true);
        }
        catch (Exception ex) {
            _messageBox?.ShowError("Failed to save: " + ex.Message, "", true);
        }
    }
    #endregion
}
