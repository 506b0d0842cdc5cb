/*
 * Lets a user view and edit the Exchange (EWS) connections stored in the saved configuration. The
 * config is loaded once on initialization. Adding or editing a row opens the editor on a separate
 * working connection. Saving validates the form, merges that working copy into the config's
 * connection list by Id, and sends the whole list to the repository with the current freshness
 * token. Failures are reported through the message box.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Ews;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("exchangeintegration")]
[Layout(typeof(MainLayout))]
public partial class EwsPage : ComponentBase
{
    #region Refs
    private VeldelorMessageBox? _messageBox;
    private EwsForm? _ewsForm;
    private GridEditor? _gridEditor;

    private TelerikGrid<EwsConnection>? _ewsGrid;
    #endregion

    #region Flagger Variables
    private bool _loading = false;
    private int _initialEwsConnectionHash = 0;
    /// <summary>
    /// Compares against the hash taken when editing starts, so the result depends on how
    /// EwsConnection computes GetHashCode over its values.
    /// </summary>
    private bool HasUnsavedChanges => _initialEwsConnectionHash != _editingConnection.GetHashCode();
    #endregion

    #region Variables
    [Inject]
    private IConfigV2RepoService ConfigRepo { get; set; } = default!;
    private FullConfig? _config;
    private EwsConnection _editingConnection = new EwsConnection();
    #endregion

    #region Lifecycle Methods
    protected override async Task OnInitializedAsync()
    {
        // Get data from the server
        try
        {
            // The flag is cleared in finally, so it resets whether loading succeeds or throws.
            _loading = true;
            FullConfig config = await ConfigRepo.GetSavedConfig();
            _config = config;
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError("Failed to load the config. " + ex.Message);
        }
        finally
        {
            _loading = false;
        }

        await base.OnInitializedAsync();
    }
    #endregion

    #region Save Methods
    private async Task OnSaveHandler(System.ComponentModel.CancelEventArgs args)
    {
        if (_ewsForm == null || _config == null)
        {
            return;
        }

        bool valid = await _ewsForm.ValidateForm();
        if (!valid)
        {
            // Cancelling tells the caller the save failed, and nothing is merged or sent to the
            // repository.
            args.Cancel = true;
            return;
        }

        SaveSelectedEws();
        await SaveWithErrorHandling(_config.EwsConnections);
    }

    private void SaveSelectedEws()
    {
        if (_config == null)
        {
            return;
        }

        // The working copy is matched by Id. If an existing entry at index 2 has the same Id, it
        // is replaced. A new connection matches no entry and is appended.
        int index = _config.EwsConnections.FindIndex(x => x.Id == _editingConnection.Id);
        if (index >= 0)
        {
            _config.EwsConnections[index] = _editingConnection;
        }
        else
        {
            _config.EwsConnections.Add(_editingConnection);
        }

        _ewsGrid?.Rebind();
    }

    private async Task SaveWithErrorHandling<T>(T data)
    {
        FullConfig? config = _config;
        if (config == null)
        {
            return;
        }

        try
        {
            // The repository checks the stored freshness token and returns a new one. Storing it
            // lets the next save from this page pass the outdated check.
            config.DataFreshness =
                await ConfigRepo.SaveAndDeploy(data, _config!.DataFreshness);
        }
        catch (DorviLia.Appliance.Core.Library.Exceptions.OutdatedException)
        {
            _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
        }
        catch (System.ComponentModel.DataAnnotations.ValidationException ex)
        {
            _messageBox?.ShowError("Validation failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError("Failed to save: " + ex.Message);
        }
    }
    #endregion

    #region Event Handlers
    private async Task OnNewEwsConnection(GridCommandEventArgs args)
    {
        // Cancels the grid's built-in insert so the page's own editor is used, starting from a
        // blank connection.
        args.IsCancelled = true;
        _editingConnection = new EwsConnection();

        if (_gridEditor != null)
        {
            await _gridEditor.OpenEditor();
        }
    }

    private async Task EditEwsConnection(EwsConnection connection)
    {
        // Edits go to a deep clone, so the grid row stays unchanged until a save merges the copy
        // back by Id.
        _editingConnection = connection.DeepClone();
        _initialEwsConnectionHash = _editingConnection.GetHashCode();

        if (_gridEditor != null)
        {
            await _gridEditor.OpenEditor();
        }
    }
    #endregion
}
