/*
 * Configuration page that lists Cisco Meeting Server connections in a Telerik grid and edits one
 * at a time in a GridEditor panel hosting CiscoMeetingServerForm. The whole config is loaded once
 * on initialization. Add and Edit both swap in a new working copy and record its hash as the clean
 * baseline. Saving validates the form, merges the copy into a deep-cloned connection list, and
 * sends that list to SaveAndDeploy with the config's freshness token. If the save fails, the
 * previous list is restored.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.CiscoMeetingServer;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using ValidationException = System.ComponentModel.DataAnnotations.ValidationException;
using DorviLia.Appliance.Core.Library.Exceptions;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("ciscomeetingserver")]
[Layout(typeof(MainLayout))]
public class CiscoMeetingServer : ComponentBase
{
    /// <summary>
    /// Every load and save goes through this repository; GetSavedConfig supplies _config and
    /// SaveAndDeploy persists changes.
    /// </summary>
    [Inject] private IConfigV2RepoService configRepo { get; set; }

    /// <summary>
    /// Working copy bound to the form. It starts as an empty instance so the hash and the form
    /// binding never see null, and editing an existing row replaces it with a deep clone rather
    /// than the grid's own object.
    /// </summary>
    private CiscoMeetingServerConnection _selectedCmsConnection = new CiscoMeetingServerConnection();
    private TelerikGrid<CiscoMeetingServerConnection> _cmsGrid;
    private CiscoMeetingServerForm _cmsForm;
    private string _title = "Cisco Meeting Server Integration";
    private GridEditor _gridEditor { get; set; }
    private VeldelorMessageBox _messageBox;
    private FullConfig _config;
    /// <summary>
    /// Compares the current hash with the one captured when the editor opened or after the last
    /// successful save. It is re-read on every render, so the re-render triggered by
    /// OnFormFieldChanged keeps GridEditor's flag current.
    /// </summary>
    private bool _hasUnsavedChanges => _initialCmsConnectionHash != _selectedCmsConnection.GetHashCode();
    bool _loading = false;
    private int _initialCmsConnectionHash;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendered before the early returns so the message box exists in every state, including
        // loading and a failed load; its reference is only captured after a render, which is why
        // callers use ?. on it.
        builder.OpenComponent<VeldelorMessageBox>(0);
        builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<LoadingBox>(2);
            builder.CloseComponent();
            return;
        }

        // A failed load leaves _config null, so only the message box is shown.
        if (_config == null) return;

        builder.OpenComponent<TelerikGrid<CiscoMeetingServerConnection>>(3);
        // The grid is bound directly to the config's list, so code that swaps in a new list calls
        // Rebind afterwards.
        builder.AddComponentParameter(4, "Data", _config.CiscoMeetingServerConnections);
        builder.AddComponentParameter(5, "EditMode", GridEditMode.Inline);
        // Add is routed to OnNewCms, which cancels the grid's own inline insert.
        builder.AddComponentParameter(6, "OnAdd", EventCallback.Factory.Create<GridCommandEventArgs>(this, OnNewCms));
        builder.AddComponentParameter(7, "Sortable", true);
        builder.AddComponentParameter(8, "GridToolBarTemplate", (RenderFragment)RenderToolbar);
        builder.AddComponentParameter(9, "GridColumns", (RenderFragment)RenderColumns);
        builder.AddComponentReferenceCapture(10, value => _cmsGrid = (TelerikGrid<CiscoMeetingServerConnection>)value);
        builder.CloseComponent();

        builder.OpenComponent<GridEditor>(11);
        builder.AddComponentParameter(12, "OnSave", EventCallback.Factory.Create<CancelEventArgs>(this, OnSaveHandler));
        builder.AddComponentParameter(13, "HasUnsavedChanges", _hasUnsavedChanges);
        builder.AddComponentParameter(14, "Header", (RenderFragment)(header => header.AddContent(0, _title)));
        builder.AddComponentParameter(15, "Content", (RenderFragment)RenderEditorContent);
        builder.AddComponentReferenceCapture(16, value => _gridEditor = (GridEditor)value);
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridCommandButton>(0);
        builder.AddComponentParameter(1, "Id", "add-cisco-meeting-server");
        builder.AddComponentParameter(2, "Command", "Add");
        builder.AddComponentParameter(3, "Icon", SvgIcon.Plus);
        builder.AddComponentParameter(4, "ThemeColor", "primary");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, "Add Cisco Meeting Server")));
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Field", "Name");
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(2);
        builder.AddComponentParameter(3, "Field", "Address");
        builder.AddComponentParameter(4, "Title", "Hostname / Address");
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(5);
        builder.AddComponentParameter(6, "Field", "Username");
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(7);
        builder.AddComponentParameter(8, "Field", "Connected");
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(9);
        builder.AddComponentParameter(10, "Field", "Enabled");
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(11);
        builder.AddComponentParameter(12, "Title", "Used for");
        // The template context arrives as object; the as-cast gives null for anything else, and
        // RenderUsedFor and RenderActions then render an empty cell.
        builder.AddComponentParameter(13, "Template", (RenderFragment<object>)(context => cell => RenderUsedFor(cell, context as CiscoMeetingServerConnection)));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(14);
        builder.AddComponentParameter(15, "Title", "Actions");
        builder.AddComponentParameter(16, "Width", "240px");
        builder.AddComponentParameter(17, "Template", (RenderFragment<object>)(context => cell => RenderActions(cell, context as CiscoMeetingServerConnection)));
        builder.CloseComponent();
    }

    private static void RenderUsedFor(RenderTreeBuilder builder, CiscoMeetingServerConnection c)
    {
        if (c == null) return;

        // Each integration flag adds its own chip with fixed sequence numbers, so the render diff
        // stays stable whichever flags are present; no flags gives an empty cell.
        if (c.ApiIntegration.Contains(APIIntegration.Control))
        {
            builder.OpenComponent<TelerikChip>(0);
            builder.AddComponentParameter(1, "Text", "Control");
            builder.AddComponentParameter(2, "Size", "sm");
            builder.CloseComponent();
        }

        if (c.ApiIntegration.Contains(APIIntegration.CdrCollection))
        {
            builder.OpenComponent<TelerikChip>(3);
            builder.AddComponentParameter(4, "Text", "CDR Collection");
            builder.AddComponentParameter(5, "ThemeColor", "success");
            builder.AddComponentParameter(6, "Size", "sm");
            builder.CloseComponent();
        }

        if (c.ApiIntegration.Contains(APIIntegration.VmrProvisioning))
        {
            builder.OpenComponent<TelerikChip>(7);
            builder.AddComponentParameter(8, "Text", "VMR Provisioning");
            builder.AddComponentParameter(9, "ThemeColor", "warning");
            builder.AddComponentParameter(10, "Size", "sm");
            builder.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder builder, CiscoMeetingServerConnection conn)
    {
        if (conn == null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "graph-actions");
        builder.OpenComponent<TelerikButton>(2);
        builder.AddComponentParameter(3, "Id", "edit-cisco-meeting-server");
        // The lambda captures this row; EditCms deep-clones it, so the row itself is not edited.
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCms(conn)));
        builder.AddComponentParameter(5, "Icon", SvgIcon.Pencil);
        builder.AddComponentParameter(6, "ThemeColor", "primary");
        builder.AddComponentParameter(7, "Class", "graph-action-btn");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, "Edit")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderEditorContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CiscoMeetingServerForm>(0);
        builder.AddComponentParameter(1, "Connection", _selectedCmsConnection);
        builder.AddComponentParameter(2, "OnFormFieldChanged", EventCallback.Factory.Create(this, OnFormFieldChanged));
        // Keying on the selected object makes Blazor dispose and recreate the form whenever
        // _selectedCmsConnection is replaced, so field state from the previous connection does not
        // carry over.
        builder.SetKey(_selectedCmsConnection);
        builder.AddComponentReferenceCapture(3, value => _cmsForm = (CiscoMeetingServerForm)value);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _loading = true;
            _config = await configRepo.GetSavedConfig();
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError($"Failed to load the config. {ex.Message}");
        }
        // Reached on both success and failure, so the spinner always clears; _config stays null
        // after a failure.
        _loading = false;
        await base.OnInitializedAsync();
    }

    private async Task OnFormFieldChanged()
    {
        // InvokeAsync runs the re-render on the renderer's context, and the re-render recomputes
        // _hasUnsavedChanges.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Every path that does not reach a successful save sets args.Cancel, so GridEditor can tell
    /// the save did not go through.
    /// </summary>
    private async Task OnSaveHandler(CancelEventArgs args)
    {
        if (_config == null || _cmsForm == null)
        {
            args.Cancel = true;
            return;
        }

        // Kept before validation because SaveSelectedCms replaces the config's list with a new
        // clone; this reference still points to the pre-edit list and is what the rollback
        // restores.
        var savedConnections = _config.CiscoMeetingServerConnections;

        ValidateCmsForm(args);

        if (!args.Cancel)
        {
            // By this point the config holds the merged list built by SaveSelectedCms.
            var success = await SaveWithErrorHandling(_config.CiscoMeetingServerConnections);
            if (success)
            {
                // Re-baselines the hash so the unsaved-changes flag clears after a successful
                // save.
                _initialCmsConnectionHash = _selectedCmsConnection.GetHashCode();
            }
            else
            {
                // Rollback to saved connections
                _config.CiscoMeetingServerConnections = savedConnections;
                _cmsGrid?.Rebind();
                args.Cancel = true;
            }
        }
    }

    /// <summary>
    /// Sends data together with the current DataFreshness token and stores the returned token, so
    /// the next save is checked against the new state. On any exception it shows a message, leaves
    /// the token unchanged, and returns false.
    /// </summary>
    private async Task<bool> SaveWithErrorHandling<T>(T data)
    {
        if (_config == null) return false;

        try
        {
            var config = _config;
            var newDataFreshness = await configRepo.SaveAndDeploy(data, config.DataFreshness);
            config.DataFreshness = newDataFreshness;
            return true;
        }
        catch (OutdatedException)
        {
            _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
        }
        catch (ValidationException ex)
        {
            _messageBox?.ShowError($"Validation failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError($"Failed to save: {ex.Message}");
        }
        return false;
    }

    private void ValidateCmsForm(CancelEventArgs args)
    {
        // Comparing with true treats a missing form (a null bool? from ?.) the same as a failed
        // validation.
        var valid = _cmsForm?.ValidateForm() == true;
        if (!valid)
        {
            args.Cancel = true;
            return;
        }

        // Only a valid form is merged into the config.
        SaveSelectedCms();
    }

    private void SaveSelectedCms()
    {
        if (_config is null) return;

        // Both the list and the selection are deep-cloned, so the grid's current list and the
        // editor's working copy are left alone until the final assignment.
        var newConnectionsList = _config.CiscoMeetingServerConnections.DeepClone();
        var selectedConnection = _selectedCmsConnection.DeepClone();

        // Matches by Id: an existing connection is replaced in place and keeps its position, and
        // an unknown Id is appended. For example, [A, B] with an edited B gives [A, B'], while a
        // new C gives [A, B, C].
        var index = newConnectionsList.FindIndex(x => x.Id == selectedConnection.Id);
        if (index >= 0)
        {
            newConnectionsList[index] = selectedConnection;
        }
        else
        {
            newConnectionsList.Add(selectedConnection);
        }

        // A default connection with no MasterNodeId clears IsDefault on every other connection. If
        // MasterNodeId is set, the other connections keep their flags.
        if (selectedConnection.IsDefault && string.IsNullOrEmpty(selectedConnection.MasterNodeId))
        {
            foreach (var c in newConnectionsList.Where(c => c.Id != selectedConnection.Id))
            {
                c.IsDefault = false;
            }
        }

        _config.CiscoMeetingServerConnections = newConnectionsList;
        _cmsGrid?.Rebind();
    }

    private async Task OnNewCms(GridCommandEventArgs args)
    {
        // Cancelling stops the grid from inserting a blank inline row; new connections are created
        // only through the side editor.
        args.IsCancelled = true;
        _selectedCmsConnection = new CiscoMeetingServerConnection();
        // Hashing the fresh instance makes an untouched new form count as having no unsaved
        // changes.
        _initialCmsConnectionHash = _selectedCmsConnection.GetHashCode();
        if (_gridEditor != null) await _gridEditor.OpenEditor(); 
    }

    private async Task OnEditCms(CiscoMeetingServerConnection conn)
    {
        // Edits change only the clone, so the grid row stays as it was until a save succeeds, and
        // closing the editor discards the changes.
        _selectedCmsConnection = conn.DeepClone();
        _initialCmsConnectionHash = _selectedCmsConnection.GetHashCode();
        if (_gridEditor != null) await _gridEditor.OpenEditor();
    }

    private async Task EditCms(CiscoMeetingServerConnection conn)
    {
        // Restores the default header text before the editor opens.
        _title = "Cisco Meeting Server Integration";
        await OnEditCms(conn);
    }
}
