/*
 * Loads the saved configuration and lists its Google calendar connections in a Telerik grid, with
 * one connection at a time edited in a side editor. The toolbar Add command or a row's Edit button
 * replaces _editingConnection with a new object or a deep clone, records its hash as the clean
 * baseline, and opens the GridEditor whose form is bound to that copy. On save the form is
 * validated, the copy is written back into the config list by Id, and the whole list is sent to
 * SaveAndDeploy with the config's freshness token, which is then replaced by the returned one.
 */
using DorviLia.ConfigV2.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.BlazorComponentLibrary.Icons;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Google;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Authorize(Policy = "ConfigAccess")]
    [Route("googlecalendarintegration")]
    [Layout(typeof(MainLayout))]
    public class GoogleCalendarPage : ComponentBase
    {
        [Inject] private IConfigV2RepoService ConfigRepo { get; set; } = null!;

        /// <summary>
        /// These four are captured during rendering and stay null until the component has rendered
        /// once, which is why every call on them is null-conditional or guarded.
        /// </summary>
        VeldelorMessageBox? _messageBox;
        GoogleCalendarForm? _googleForm;
        GridEditor? _gridEditor;
        TelerikGrid<GoogleCalendarWithUserAccount>? _googleGrid;
        bool _loading;

        /// <summary>
        /// This is the working copy bound to the form; for an existing row it is a deep clone, so
        /// grid rows keep their values until a save writes the copy back.
        /// </summary>
        GoogleCalendarWithUserAccount _editingConnection = new();


        // dirty state tracking
        int _initialGoogleConnectionHash;

        FullConfig? _config;

        /// <summary>
        /// The value is read on each render and passed to GridEditor, so the editor only sees a
        /// change after a re-render, which OnFormFieldChanged requests.
        /// </summary>
        private bool HasUnsavedChanges => _initialGoogleConnectionHash != _editingConnection.GetHashCode();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The message box is opened before the loading check so it exists even while the
            // LoadingBox is shown.
            builder.OpenComponent<VeldelorMessageBox>(0);
            builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
            builder.CloseComponent();

            // The early return leaves out the grid and the editor until loading ends.
            if (_loading)
            {
                builder.OpenComponent<LoadingBox>(2);
                builder.CloseComponent();
                return;
            }

            // If loading failed, _config stays null: the grid is not drawn, but the editor still
            // is, and OnSaveHandler returns early in that state.
            if (_config != null)
            {
                builder.OpenComponent<TelerikGrid<GoogleCalendarWithUserAccount>>(3);
                builder.AddComponentParameter(4, "Data", _config.GoogleConnections);
                builder.AddComponentParameter(5, "EditMode", GridEditMode.Incell);
                // OnAdd fires for the toolbar's "Add" command; the handler cancels the grid's own
                // insert and uses the side editor instead.
                builder.AddComponentParameter(6, "OnAdd", EventCallback.Factory.Create<GridCommandEventArgs>(this, OnNewGoogleConnection));
                builder.AddComponentParameter(7, "Sortable", true);
                builder.AddAttribute(8, "GridToolBarTemplate", (RenderFragment)RenderGoogleToolBar);
                builder.AddAttribute(16, "GridColumns", (RenderFragment)RenderGoogleColumns);
                builder.AddComponentReferenceCapture(50, value => _googleGrid = (TelerikGrid<GoogleCalendarWithUserAccount>)value);
                builder.CloseComponent();
            }

            builder.OpenComponent<GridEditor>(51);
            builder.AddComponentParameter(52, "OnSave", EventCallback.Factory.Create<CancelEventArgs>(this, OnSaveHandler));
            builder.AddComponentParameter(53, "HasUnsavedChanges", HasUnsavedChanges);
            builder.AddAttribute(54, "Header", (RenderFragment)(header =>
            {
                header.AddContent(55, "Google Calendar Integration");
            }));
            builder.AddAttribute(56, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<GoogleCalendarForm>(57);
                content.AddComponentParameter(58, "GoogleConnection", _editingConnection);
                content.AddComponentParameter(59, "OnFormFieldChanged", EventCallback.Factory.Create(this, OnFormFieldChanged));
                content.AddComponentReferenceCapture(60, value => _googleForm = (GoogleCalendarForm)value);
                content.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(61, value => _gridEditor = (GridEditor)value);
            builder.CloseComponent();
        }

        void RenderGoogleToolBar(RenderTreeBuilder builder)
        {
            // The Add button is offered only when the list is empty, so the toolbar can create a
            // first connection but not a second one.
            if (_config is null || _config.GoogleConnections.Any()) return;

            builder.OpenComponent<GridCommandButton>(9);
            builder.AddComponentParameter(10, "Id", "add-google-integration");
            builder.AddComponentParameter(11, "Command", "Add");
            builder.AddComponentParameter(12, "Icon", SvgIcon.Plus);
            builder.AddComponentParameter(13, "ThemeColor", "primary");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(child =>
            {
                child.AddMarkupContent(15, "Add Google Integration");
            }));
            builder.CloseComponent();
        }

        void RenderGoogleColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<GridColumn>(17);
            builder.AddComponentParameter(18, "Field", "Name");
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(20);
            builder.AddComponentParameter(21, "Field", "Email");
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(23);
            builder.AddComponentParameter(24, "Field", "ClientId");
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(26);
            builder.AddComponentParameter(27, "Field", "Connected");
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(29);
            builder.AddComponentParameter(30, "Title", "Used for");
            builder.AddAttribute(31, "Template", (RenderFragment<object>)(context => cell =>
            {
                // The chip marks the single row whose Id equals
                // OneButtonToPushConfig.CalendarConnectionId; every other row leaves this cell
                // empty.
                if (context is GoogleCalendarWithUserAccount c && c.Id == _config?.OneButtonToPushConfig.CalendarConnectionId)
                {
                    cell.OpenComponent<TelerikChip>(32);
                    cell.AddComponentParameter(33, "Text", "Click To JOIN");
                    cell.AddComponentParameter(34, "Icon", SkyIcon.Obtp);
                    cell.AddComponentParameter(35, "ThemeColor", "success");
                    cell.AddComponentParameter(36, "Size", "sm");
                    cell.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(38);
            builder.AddComponentParameter(39, "Title", "Actions");
            builder.AddComponentParameter(40, "Width", "180px");
            builder.AddAttribute(41, "Template", (RenderFragment<object>)(context => cell =>
            {
                if (context is GoogleCalendarWithUserAccount conn)
                {
                    cell.OpenComponent<TelerikButton>(42);
                    cell.AddComponentParameter(43, "Id", "edit-google");
                    // The lambda captures this row's conn, so each Edit button opens its own
                    // connection.
                    cell.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditGoogleConnection(conn)));
                    cell.AddComponentParameter(45, "Icon", SvgIcon.Pencil);
                    cell.AddComponentParameter(46, "ThemeColor", "primary");
                    cell.AddComponentParameter(47, "Class", "graph-action-btn");
                    cell.AddAttribute(48, "ChildContent", (RenderFragment)(child =>
                    {
                        child.AddMarkupContent(49, "Edit");
                    }));
                    cell.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The first render happens at the awaited load while _loading is true, so it shows the
        /// LoadingBox; Blazor renders again after this method completes and _loading is false.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                _loading = true;
                _config = await ConfigRepo.GetSavedConfig();
            }
            catch (Exception ex)
            {
                // On failure _config remains null, which suppresses the grid and makes later saves
                // return without doing anything.
                _messageBox?.ShowError($"Failed to load the config. {ex.Message}", "", true);
            }
            finally
            {
                _loading = false;
            }

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Validation runs before the write-back, so an invalid working copy never reaches the
        /// config list; a failed validation sets Cancel so GridEditor learns the save did not
        /// happen.
        /// </summary>
        async Task OnSaveHandler(CancelEventArgs args)
        {
            if (_googleForm is null || _config is null) return;

            if (!await _googleForm.ValidateForm())
            {
                args.Cancel = true;
                return;
            }

            // The list is updated in memory before deployment, so if SaveAndDeploy throws, the
            // edited entry is still in the list that the grid shows.
            SaveSelectedGoogle();

            // The whole connection list is deployed, not just the edited entry.
            await SaveWithErrorHandling(_config.GoogleConnections);
        }

        void SaveSelectedGoogle()
        {
            if (_config is null) return;

            // The match is by Id: editing a row whose Id matches index 0 replaces element 0, while
            // a copy whose Id matches no row is appended as a new entry.
            var existingIdx = _config.GoogleConnections.FindIndex(x => x.Id == _editingConnection.Id);
            if (existingIdx >= 0)
                _config.GoogleConnections[existingIdx] = _editingConnection;
            else
                _config.GoogleConnections.Add(_editingConnection);

            // Rebind makes the grid pick up the replaced or added element.
            _googleGrid?.Rebind();
        }

        /// <summary>
        /// Every exception is caught and shown in the message box rather than rethrown, so
        /// OnSaveHandler completes normally and does not set Cancel after a failed deploy.
        /// </summary>
        async Task SaveWithErrorHandling<T>(T data)
        {
            try
            {
                if (_config is null) return;
                // The current DataFreshness goes with the save; storing the returned value
                // afterwards lets the next save pass the staleness check, and an OutdatedException
                // leaves the old token unchanged.
                var newFreshness = await ConfigRepo.SaveAndDeploy(data, _config.DataFreshness);
                _config.DataFreshness = newFreshness;
            }
            catch (OutdatedException)
            {
                _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.", "", true);
            }
            catch (ValidationException ex)
            {
                _messageBox?.ShowError($"Validation failed: {ex.Message}", "", true);
            }
            catch (Exception ex)
            {
                _messageBox?.ShowError($"Failed to save: {ex.Message}", "", true);
            }
        }

        // ---------------- Google Calendar Grid handlers ----------------
        async Task OnNewGoogleConnection(GridCommandEventArgs args)
        {
            // Cancelling stops the grid from adding its own in-cell row.
            args.IsCancelled = true;
            _editingConnection = new GoogleCalendarWithUserAccount();
            // The baseline is the hash of the fresh object, so an untouched new connection counts
            // as unchanged.
            _initialGoogleConnectionHash = _editingConnection.GetHashCode();
            if (_gridEditor != null) await _gridEditor.OpenEditor();
        }

        async Task EditGoogleConnection(GoogleCalendarWithUserAccount connection)
        {
            // Deep cloning keeps form edits away from the grid row, so closing the editor without
            // saving leaves the list as it was.
            _editingConnection = connection.DeepClone();
            _initialGoogleConnectionHash = _editingConnection.GetHashCode();
            if (_gridEditor != null) await _gridEditor.OpenEditor();
        }

        async Task OnFormFieldChanged()
        {
            // InvokeAsync runs StateHasChanged on the renderer's context; the re-render recomputes
            // HasUnsavedChanges for GridEditor.
            await InvokeAsync(StateHasChanged);
        }
    }
}
