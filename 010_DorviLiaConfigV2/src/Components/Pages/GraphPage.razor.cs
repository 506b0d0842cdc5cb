/*
 * Shows the Microsoft 365 connections from the saved configuration in a Telerik grid, and lets the
 * user add or edit one in a GridEditor dialog that hosts a GraphForm. OnInitializedAsync loads the
 * whole FullConfig, and BuildRenderTree draws the grid and the editor from it. Add and Edit put a
 * working copy in _selectedGraphConnection and open the editor. On save, the form is validated,
 * the copy is merged into _config.GraphConnections, and the whole list is saved and deployed.
 * _initialGraphConnectionHash and DataFreshness carry state between these steps.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Graph;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Services;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.BlazorComponentLibrary.Components;
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.BlazorComponentLibrary.Icons;
using Telerik.SvgIcons;
using DorviLia.Appliance.Core.Library.ExtensionMethods;

namespace DorviLia.ConfigV2.Components.Pages;

/// <summary>
/// Served at /office365integration inside MainLayout, and only to users who meet the ConfigAccess
/// policy.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
[Route("office365integration")]
[Layout(typeof(MainLayout))]
public class GraphPage : ComponentBase
{
    /// <summary>
    /// Repository used both to read the saved config and to save and deploy changes.
    /// </summary>
    [Inject] IConfigV2RepoService configRepo { get; set; }

    private TelerikGrid<GraphConnection> _graphGrid;
    private GraphConnection _selectedGraphConnection;
    private GridEditor _gridEditor { get; set; }
    private GraphForm _graphForm;
    private VeldelorMessageBox _messageBox;
    /// <summary>
    /// Loaded once on initialization; the page edits its GraphConnections list in place and
    /// refreshes its DataFreshness after each save.
    /// </summary>
    private FullConfig _config;
    private bool _loading;
    /// <summary>
    /// Taken right after cloning in OnEditGraph, as the baseline that _hasUnsavedChanges compares
    /// against.
    /// </summary>
    private int _initialGraphConnectionHash;

    private string _title = "Microsoft 365 Integration";

    /// <summary>
    /// This boolean value acts as a check mark to determine if the page
    /// has unsaved changes or not.
    /// </summary>
    private bool _hasUnsavedChanges => _initialGraphConnectionHash != _selectedGraphConnection?.GetHashCode();

    /// <summary>
    /// The message box is rendered before the loading and null checks, so error messages can still
    /// be shown when loading fails or is in progress.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<VeldelorMessageBox>(0);
        builder.AddComponentReferenceCapture(1, box => _messageBox = (VeldelorMessageBox)box);
        builder.CloseComponent();

        // While the config is loading, only the message box and a LoadingBox are rendered.
        if (_loading)
        {
            builder.OpenComponent<LoadingBox>(2);
            builder.CloseComponent();
            return;
        }

        // A failed load leaves _config null, so only the message box is rendered.
        if (_config is null)
            return;

        builder.OpenComponent<TelerikGrid<GraphConnection>>(3);
        builder.AddComponentParameter(4, "Data", _config.GraphConnections);
        builder.AddComponentParameter(5, "EditMode", GridEditMode.Inline);
        // OnNewGraph cancels the grid's own inline add and opens the dialog instead.
        builder.AddComponentParameter(6, "OnAdd", EventCallback.Factory.Create<GridCommandEventArgs>(this, args => OnNewGraph(args)));
        builder.AddComponentParameter(7, "Sortable", true);
        builder.AddComponentParameter(8, "GridToolBarTemplate", (RenderFragment)RenderToolbar);
        // Sequence numbers jump here because RenderToolbar uses 9 to 15 and RenderColumns uses 17
        // to 58.
        builder.AddComponentParameter(16, "GridColumns", (RenderFragment)RenderColumns);
        builder.AddComponentReferenceCapture(59, grid => _graphGrid = (TelerikGrid<GraphConnection>)grid);
        builder.CloseComponent();

        builder.OpenComponent<GridEditor>(60);
        builder.AddComponentParameter(61, "OnSave", EventCallback.Factory.Create<System.ComponentModel.CancelEventArgs>(this, args => OnSaveHandler(args)));
        // Computed again on each render; OnFormFieldChanged forces a render so that this flag
        // follows the user's edits.
        builder.AddComponentParameter(62, "HasUnsavedChanges", _hasUnsavedChanges);
        builder.AddAttribute(63, "Header", (RenderFragment)(header => header.AddContent(64, _title)));
        builder.AddAttribute(65, "Content", (RenderFragment)RenderGraphForm);
        builder.AddComponentReferenceCapture(71, editor => _gridEditor = (GridEditor)editor);
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder toolbar)
    {
        // The Add button only appears while the list is empty, so the toolbar can add only the
        // first connection.
        if (_config.GraphConnections.Any())
            return;

        toolbar.OpenComponent<GridCommandButton>(9);
        toolbar.AddComponentParameter(10, "Id", "add-microsoft-integration");
        toolbar.AddComponentParameter(11, "Command", "Add");
        toolbar.AddComponentParameter(12, "Icon", SvgIcon.Plus);
        toolbar.AddComponentParameter(13, "ThemeColor", "primary");
        toolbar.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(15, "Add Microsoft Integration")));
        toolbar.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<GridColumn>(17);
        columns.AddComponentParameter(18, "Field", "Name");
        columns.CloseComponent();

        columns.OpenComponent<GridColumn>(20);
        columns.AddComponentParameter(21, "Title", "Environment");
        columns.AddAttribute(22, "Template", (RenderFragment<object>)(context => cell =>
        {
            // Grid templates receive the row as object, so it is type-checked before its fields
            // are read.
            if (context is GraphConnection c)
            {
                cell.AddContent(23, MicrosoftCloudEnvironmentHelper.GetCloudEnvironmentLabel(c.MicrosoftEnvironment));
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<GridColumn>(25);
        columns.AddComponentParameter(26, "Field", "ClientId");
        columns.CloseComponent();

        columns.OpenComponent<GridColumn>(28);
        columns.AddComponentParameter(29, "Field", "Connected");
        columns.CloseComponent();

        columns.OpenComponent<GridColumn>(31);
        columns.AddComponentParameter(32, "Title", "Used for");
        columns.AddAttribute(33, "Template", (RenderFragment<object>)(context => cell =>
        {
            if (context is not GraphConnection c)
                return;

            // Each chip marks a feature whose config refers to this connection by Id; one row can
            // show both chips.
            if (c.Id == _config.JoinById.GraphConnectionId)
            {
                cell.OpenComponent<TelerikChip>(34);
                cell.AddComponentParameter(35, "Text", "JOIN By ID");
                cell.AddComponentParameter(36, "Icon", SkyIcon.JoinById);
                cell.AddComponentParameter(37, "ThemeColor", "warning");
                cell.AddComponentParameter(38, "Size", "sm");
                cell.CloseComponent();
            }

            if (c.Id == _config.OneButtonToPushConfig.CalendarConnectionId)
            {
                cell.OpenComponent<TelerikChip>(39);
                cell.AddComponentParameter(40, "Text", "Click To JOIN");
                cell.AddComponentParameter(41, "Icon", SkyIcon.Obtp);
                cell.AddComponentParameter(42, "ThemeColor", "success");
                cell.AddComponentParameter(43, "Size", "sm");
                cell.CloseComponent();
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<GridColumn>(45);
        columns.AddComponentParameter(46, "Title", "Actions");
        columns.AddComponentParameter(47, "Width", "240px");
        columns.AddAttribute(48, "Template", (RenderFragment<object>)(context => cell =>
        {
            if (context is not GraphConnection conn)
                return;

            cell.OpenElement(49, "div");
            cell.AddAttribute(50, "class", "graph-actions");
            cell.OpenComponent<TelerikButton>(51);
            cell.AddComponentParameter(52, "Id", "edit-graph");
            // The lambda captures this row's conn, so each Edit button opens its own connection.
            cell.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditGraph(conn)));
            cell.AddComponentParameter(54, "Icon", SvgIcon.Pencil);
            cell.AddComponentParameter(55, "ThemeColor", "primary");
            cell.AddComponentParameter(56, "Class", "graph-action-btn");
            cell.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(58, "Edit")));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// The form gets the whole config and the working copy, and its reference is captured so that
    /// the save path can call ValidateForm.
    /// </summary>
    private void RenderGraphForm(RenderTreeBuilder content)
    {
        content.OpenComponent<GraphForm>(66);
        content.AddComponentParameter(67, "Config", _config);
        content.AddComponentParameter(68, "GraphConnectionConfig", _selectedGraphConnection);
        content.AddComponentParameter(69, "OnFormFieldChanged", EventCallback.Factory.Create(this, OnFormFieldChanged));
        content.AddComponentReferenceCapture(70, form => _graphForm = (GraphForm)form);
        content.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Set before the await so that the first render, which can happen while loading, shows
            // the LoadingBox.
            _loading = true;
            _config = await configRepo.GetSavedConfig();
        }
        catch (Exception ex)
        {
            // The null-conditional call skips the message if the box has not been captured yet.
            _messageBox?.ShowError("Failed to load the config. " + ex.Message);
        }
        _loading = false;
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// This method is called by the form whenever one of its
    /// fields changes.
    /// </summary>
    private async Task OnFormFieldChanged()
    {
        // This will trigger a re-render of the page, so the
        // "save" button will become active again.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Saving needs a loaded config and a rendered form; validation can set Cancel on the args the
    /// editor passed in, and only when it stays false is the save made.
    /// </summary>
    private async Task OnSaveHandler(System.ComponentModel.CancelEventArgs args)
    {
        if (_config != null)
        {
            if (_graphForm is not null)
            { 
                await ValidateGraphForm(args);
                if (args.Cancel == false)
                {
                    // The full GraphConnections list is sent, not just the edited entry.
                    await SaveWithErrorHandling(_config.GraphConnections);
                }
            }
        }
    }

    private async Task SaveWithErrorHandling<T>(T data)
    {
        if (_config is null)
            return;

        try
        {
            // The current freshness token goes out with the data and the returned one replaces it,
            // so the next save is checked against this save; a stale token shows up as
            // OutdatedException.
            _config.DataFreshness = await configRepo.SaveAndDeploy<T>(data, _config.DataFreshness, "", "");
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
    }

    private async Task ValidateGraphForm(System.ComponentModel.CancelEventArgs args)
    {
        // If all four fields are empty, the method returns without cancelling and without merging,
        // so the save goes ahead with the list unchanged.
        if (AreAllFieldsEmpty())
        {
            return;
        }

        if (_graphForm is null ||
            await _graphForm.ValidateForm() == false)
        {
            args.Cancel = true;
            return;
        }

        // The copy is merged into the list only after the form passes validation.
        SaveSelectedGraph();
    }

    private bool AreAllFieldsEmpty()
    {
        return string.IsNullOrEmpty(_selectedGraphConnection?.Name)
                && string.IsNullOrEmpty(_selectedGraphConnection?.TenantId)
                && string.IsNullOrEmpty(_selectedGraphConnection?.ClientId)
                && string.IsNullOrEmpty(_selectedGraphConnection?.ClientSecret);
    }

    private void SaveSelectedGraph()
    {
        if (_config == null) return;

        // Matches by Id: an existing entry is replaced at the same index, otherwise the copy is
        // appended; Rebind then refreshes the grid from the changed list.
        var existingGraph = _config.GraphConnections.FindIndex(x => _selectedGraphConnection != null && x.Id == _selectedGraphConnection.Id);

        if (existingGraph >= 0)
        {
            _config.GraphConnections[existingGraph] = _selectedGraphConnection;
        }
        else
        {
            _config.GraphConnections.Add(_selectedGraphConnection);
        }

        _graphGrid?.Rebind();
    }

    private async Task OnNewGraph(GridCommandEventArgs args)
    {
        // Stops the grid from opening its own inline row; a fresh GraphConnection is edited in the
        // dialog instead.
        args.IsCancelled = true;
        _selectedGraphConnection = new GraphConnection();
        if (_gridEditor != null)
        {
            await _gridEditor.OpenEditor();
        }
    }

    private async Task OnEditGraph(GraphConnection conn)
    {
        // Edits go to a deep copy, so the row in the list stays unchanged until SaveSelectedGraph
        // puts the copy in its place.
        _selectedGraphConnection = conn.DeepClone();
        _initialGraphConnectionHash = _selectedGraphConnection.GetHashCode();
        if (_gridEditor != null)
        {
            await _gridEditor.OpenEditor();
        }
    }

    private async Task EditGraph(GraphConnection conn)
    {
        // Resets the dialog header before opening it for this connection.
        _title = "Microsoft 365 Integration";
        await OnEditGraph(conn);
    }
}
