using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.ConfigV2.Components.ConnectCdr;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Models;
using System.Security.Cryptography;
using System.Text;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Authorize(Policy = "ConfigAccess")]
    [Layout(typeof(MainLayout))]
    public class CDRDataGrid : ComponentBase
    {
        [Inject]
        private ExternalUrlSettings ExternalUrlSettings { get; set; }

        [Inject]
        private IGridStorage GridStorage { get; set; }

        [Inject]
        private ILogger<CDRDataGrid> Logger { get; set; } = null!;

        [Inject]
        private ReportsCdrRepository ReportsCdrRepository { get; set; }

        private TelerikGrid<GatewayCallActivityCdrModel>? _cdrGrid;
        private string? _uniqueStorageKey;
        private bool _hasLoadedGridState;
        private bool _isLoadingGridState;
        private static readonly string[] EndReasonFilterOptions = ["All", "OK", "Not OK"];

        private static readonly RenderFragment WarningIcon = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(0);
            builder.AddComponentParameter(1, "Icon", SvgIcon.WarningTriangle);
            builder.AddComponentParameter(2, "ThemeColor", "warning");
            builder.CloseComponent();
        };

        /// <summary>
        /// Renders nothing, so false values in these columns leave the cell empty instead of
        /// showing a warning.
        /// </summary>
        private static readonly RenderFragment NoIcon = _ => { };

        private List<int?> PageSizes { get; } = new List<int?>
        {
            5,
            10,
            15,
            20,
            25
        };

        /// <summary>
        /// The default equals the largest entry in PageSizes, so the pager dropdown shows a listed
        /// value.
        /// </summary>
        private int PageSize { get; set; } = 25;
        private int CurrentPage { get; set; } = 1;

        /// <summary>
        /// Renders the CDR grid with its settings, detail template and columns.
        /// </summary>
        /// <param name="builder">The render tree builder.</param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikGrid<GatewayCallActivityCdrModel>>(0);
            builder.AddComponentParameter(1, "Pageable", true);
            builder.AddComponentParameter(2, "Resizable", true);
            builder.AddComponentParameter(3, "Sortable", false);
            builder.AddComponentParameter(4, "Reorderable", true);
            builder.AddComponentParameter(5, "FilterMode", GridFilterMode.FilterMenu);
            builder.AddComponentParameter(6, "OnRead", EventCallback.Factory.Create<GridReadEventArgs>(this, OnGridRead));
            builder.AddComponentParameter(7, "OnStateChanged", EventCallback.Factory.Create<GridStateEventArgs<GatewayCallActivityCdrModel>>(this, OnGridStateChanged));
            builder.AddComponentParameter(8, "EnableLoaderContainer", true);
            builder.AddComponentParameter(9, "ShowColumnMenu", true);
            builder.AddComponentParameter(10, "PageSize", PageSize);
            // Storing the new value keeps the pager's choice on the next render. Without it the
            // next render would pass the old value back into the grid.
            builder.AddComponentParameter(11, "PageSizeChanged", EventCallback.Factory.Create<int>(this, (int value) => { PageSize = value; }));
            builder.AddComponentParameter(12, "Page", CurrentPage);
            builder.AddComponentParameter(13, "PageChanged", EventCallback.Factory.Create<int>(this, (int value) => { CurrentPage = value; }));

            builder.AddAttribute(14, "GridSettings", (RenderFragment)(settings =>
            {
                settings.OpenComponent<GridColumnMenuSettings>(0);
                settings.AddComponentParameter(1, "Sortable", false);
                settings.CloseComponent();

                settings.OpenComponent<GridPagerSettings>(2);
                settings.AddComponentParameter(3, "InputType", PagerInputType.Input);
                settings.AddComponentParameter(4, "PageSizes", PageSizes);
                settings.CloseComponent();
            }));

            builder.AddAttribute(15, "DetailTemplate", (RenderFragment<GatewayCallActivityCdrModel>)(cdr => detail =>
            {
                detail.OpenElement(0, "section");
                detail.AddAttribute(1, "class", "cdr-details");
                detail.AddAttribute(2, "aria-label", "Call details");
                detail.OpenComponent<ConnectCdrDetailedView>(3);
                detail.AddComponentParameter(4, "Cdr", cdr);
                detail.CloseComponent();
                detail.CloseElement();
            }));

            builder.AddAttribute(16, "GridColumns", (RenderFragment)(columns =>
            {
                AddColumn(columns, 0, "Id");
                AddColumn(columns, 10, "Caller");
                AddColumn(columns, 20, "DialedUri");
                AddColumn(columns, 30, "MeetingTypeIdentifier");
                AddColumn(columns, 40, "ActualStartAt");
                AddColumn(columns, 50, "ActualEndAt");

                // The EndReason column is built by hand because it needs a custom filter menu. It
                // uses 60 to 63 to fit the same numbering as AddColumn.
                columns.OpenComponent<GridColumn>(60);
                columns.AddComponentParameter(61, "Field", "EndReason");
                columns.AddAttribute(62, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)(filterContext => menu =>
                {
                    menu.OpenComponent<TelerikDropDownList<string, string>>(0);
                    menu.AddComponentParameter(1, "Data", EndReasonFilterOptions);
                    menu.AddComponentParameter(2, "Value", GetEndReasonFilterValue(filterContext.FilterDescriptor));
                    menu.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { SetEndReasonFilter(filterContext.FilterDescriptor, value); }));
                    menu.AddAttribute(4, "ItemTemplate", (RenderFragment<string>)(option => item => item.AddContent(0, EndReasonFilterOption(option))));
                    menu.AddAttribute(5, "ValueTemplate", (RenderFragment<string>)(option => selected => selected.AddContent(0, EndReasonFilterOption(option))));
                    menu.CloseComponent();
                }));
                // Any end reason other than exactly "OK", including null, shows the warning icon.
                columns.AddAttribute(63, "Template", BoolIconTemplate(cdr => cdr.EndReason == "OK", WarningIcon));
                columns.CloseComponent();

                AddColumn(columns, 70, "EndpointDisplayName");
                AddColumn(columns, 80, "DualScreen", template: BoolIconTemplate(cdr => cdr.DualScreen, NoIcon));
                AddColumn(columns, 90, "MeetingId", visible: false);
                // These columns start hidden and are left out of the column chooser, but a stored
                // column state can still change their visibility.
                AddColumn(columns, 100, "GatewayCallId", visible: false, visibleInColumnChooser: false);
                AddColumn(columns, 110, "SessionId", visible: false, visibleInColumnChooser: false);
                AddColumn(columns, 120, "MeetingURL", visible: false, visibleInColumnChooser: false);
                AddColumn(columns, 130, "MeetingPassword", visible: false, visibleInColumnChooser: false);
                AddColumn(columns, 140, "Mediahostname", visible: false, visibleInColumnChooser: false);
                AddColumn(columns, 150, "InitiatedAt", visible: false, visibleInColumnChooser: false);
                AddColumn(columns, 160, "ConnectGo", visible: false, visibleInColumnChooser: false,
                    template: BoolIconTemplate(cdr => cdr.ConnectGo, NoIcon));
            }));

            builder.AddComponentReferenceCapture(17, reference => _cdrGrid = (TelerikGrid<GatewayCallActivityCdrModel>)reference);
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds a grid column bound to the given field.
        /// </summary>
        /// <param name="builder">The render tree builder of the grid columns.</param>
        /// <param name="sequence">The first sequence number reserved for this column.</param>
        /// <param name="field">The bound model field.</param>
        /// <param name="visible">The initial visibility, or null to keep the grid default.</param>
        /// <param name="visibleInColumnChooser">Whether the column is offered in the column chooser.</param>
        /// <param name="template">An optional cell template.</param>
        private static void AddColumn(RenderTreeBuilder builder, int sequence, string field, bool? visible = null,
            bool visibleInColumnChooser = true, RenderFragment<object>? template = null)
        {
            // Each column reserves sequence to sequence + 4, so callers step by 10. The numbers
            // stay fixed per parameter even when one is skipped, which keeps Blazor's diffing
            // stable between renders.
            builder.OpenComponent<GridColumn>(sequence);
            builder.AddComponentParameter(sequence + 1, "Field", field);
            if (visible.HasValue)
                builder.AddComponentParameter(sequence + 2, "Visible", visible);
            if (!visibleInColumnChooser)
                builder.AddComponentParameter(sequence + 3, "VisibleInColumnChooser", false);
            if (template is not null)
                builder.AddAttribute(sequence + 4, "Template", template);
            builder.CloseComponent();
        }

        /// <summary>
        /// Creates a cell template that shows a boolean icon for a CDR value.
        /// </summary>
        /// <param name="value">Selects the boolean value from the CDR.</param>
        /// <param name="negative">The content shown when the value is false.</param>
        /// <returns>The cell template.</returns>
        private static RenderFragment<object> BoolIconTemplate(Func<GatewayCallActivityCdrModel, bool> value, RenderFragment negative)
            => context => builder =>
            {
                // Rows of any other type render an empty cell.
                if (context is not GatewayCallActivityCdrModel cdr)
                    return;

                builder.OpenComponent<BoolIcon>(0);
                builder.AddComponentParameter(1, "Value", value(cdr));
                builder.AddAttribute(2, "Negative", negative);
                builder.CloseComponent();
            };

        /// <summary>
        /// Returns the provided detail value, or a readable fallback when the field is empty.
        /// </summary>
        /// <param name="value">The CDR property value shown in the expanded row details.</param>
        /// <returns>The supplied value or the fallback text.</returns>
        private static string DetailValue(string? value)
            => string.IsNullOrWhiteSpace(value)
                ? "Not available"
                : value;

        /// <summary>
        /// Formats a nullable timestamp for the expanded row details.
        /// </summary>
        /// <param name="value">The timestamp to format.</param>
        /// <returns>The formatted timestamp or a readable fallback.</returns>
        private static string DetailTime(DateTime? value)
            => value?.ToString("g") ?? "Not available";

        /// <summary>
        /// Creates the browser localStorage key used for persisting grid column state.
        /// </summary>
        /// <remarks>The storage key is derived from the configured suite base URL and hashed so the key only contains localStorage-safe characters.</remarks>
        protected override void OnInitialized()
        {
            var suiteBaseUrl = ExternalUrlSettings.SuiteBaseUrl;
            // Without a suite URL the key stays null.
            if (string.IsNullOrWhiteSpace(suiteBaseUrl))
                return;

            var storageBytes = Encoding.UTF8.GetBytes(suiteBaseUrl);
            var storageHashBytes = SHA384.HashData(storageBytes);

            // SHA-384 gives 48 bytes, which is always 64 Base64 characters with no padding. Each
            // distinct suite URL therefore gets its own fixed-length key.
            _uniqueStorageKey = $"cdr-grid-key-{Convert.ToBase64String(storageHashBytes)}";
        }

        /// <summary>
        /// Applies local browser-stored grid state after the grid has rendered.
        /// </summary>
        /// <param name="firstRender">True when this is the first rendering of the component.</param>
        /// <remarks>This preserves previously selected columns, ordering, column widths, filters, sorts and group descriptors before loading the grid data.</remarks>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // This runs after every render until the state has been applied once. The grid
            // reference only exists after the first render has captured it. The loading flag stops
            // a render that happens during the awaits below from starting a second load.
            if (_hasLoadedGridState || _isLoadingGridState || _cdrGrid is null)
                return;

            _isLoadingGridState = true;
            try
            {
                var savedGridState = await GridStorage.LoadGridState<GatewayCallActivityCdrModel>(_uniqueStorageKey);
                var savedColumns = await GridStorage.LoadGridColumnStates(_uniqueStorageKey);
                // Saved state is applied only when both the grid state and the column states were
                // found. Otherwise the grid keeps its defaults.
                if (savedGridState is not null && savedColumns is not null)
                {
                    var currentColumnStates = _cdrGrid.GetState().ColumnStates;
                    foreach (var columnState in currentColumnStates)
                    {
                        // A saved column is matched by field first, or by id for columns without a
                        // field. Columns with no saved entry keep their current index, visibility
                        // and width.
                        var savedColumn = savedColumns.FirstOrDefault(column =>
                            (column.Field is not null && column.Field == columnState.Field) ||
                            (column.Id is not null && column.Id == columnState.Id));

                        if (savedColumn is null)
                            continue;

                        columnState.Index = savedColumn.Index;
                        columnState.Visible = savedColumn.Visible;
                        columnState.Width = savedColumn.Width;
                    }

                    // Indices are renumbered to 0..n-1 in their merged order, because saved and
                    // unmatched indices can collide or leave gaps. For example, 0, 2, 5 and an
                    // unmatched 3 become 0, 1, 3, 2 in column order, that is positions 0 to 3.
                    var nextColumnIndex = 0;
                    foreach (var columnState in currentColumnStates.OrderBy(column => column.Index))
                        columnState.Index = nextColumnIndex++;

                    // The current column set replaces the saved one. Columns no longer defined are
                    // dropped, and newly added columns still appear.
                    savedGridState.ColumnStates = currentColumnStates;
                    await _cdrGrid.SetStateAsync(savedGridState);
                }
            }
            catch (Exception ex)
            {
                Logger.JalviviaError(ex, "Failed to load CDR grid state from local storage");
            }
            finally
            {
                // The state counts as loaded even after a failure. This makes sure the load is
                // tried only once and lets later state changes be saved.
                _isLoadingGridState = false;
                _hasLoadedGridState = true;
            }
        }

        /// <summary>
        /// Persists the latest grid state after column and view changes.
        /// </summary>
        /// <param name="args">The complete grid state emitted by the Telerik grid.</param>
        private async Task OnGridStateChanged(GridStateEventArgs<GatewayCallActivityCdrModel> args)
        {
            // Saving waits until the stored state has been applied. Otherwise the default state
            // from the first render, or an intermediate state raised by SetStateAsync, would
            // overwrite what was stored.
            if (!_hasLoadedGridState || _isLoadingGridState)
                return;

            try
            {
                await GridStorage.SaveGridState(_uniqueStorageKey, args.GridState);
            }
            catch (Exception ex)
            {
                Logger.JalviviaError(ex, "Failed to save CDR grid state to local storage");
            }
        }

        /// <summary>
        /// Renders the All entry as plain text and the OK and Not OK options with the same icon as the endReason column.
        /// </summary>
        /// <param name="option">The filter option value to render.</param>
        /// <returns>The filter option content.</returns>
        private RenderFragment EndReasonFilterOption(string option)
            => builder =>
            {
                builder.OpenElement(0, "span");
                // "All" is shown as plain text. OK and Not OK use the same BoolIcon and warning
                // icon as the EndReason cells, so the menu matches the column.
                if (option != "All")
                {
                    builder.OpenComponent<BoolIcon>(1);
                    builder.AddComponentParameter(2, "Value", option == "OK");
                    builder.AddAttribute(3, "Negative", WarningIcon);
                    builder.CloseComponent();
                }
                builder.AddContent(4, option);
                builder.CloseElement();
            };

        /// <summary>
        /// Converts the existing endReason filter state into the selected simple filter option.
        /// </summary>
        /// <param name="filter">The composite filter owned by the Telerik grid.</param>
        /// <returns>All, OK or Not OK.</returns>
        private static string GetEndReasonFilterValue(CompositeFilterDescriptor filter)
        {
            // Only the descriptor whose value is "OK" decides the option. The IsNull descriptor
            // added for Not OK has a null value, so it is never picked here. Any operator other
            // than IsEqualTo on that descriptor reads as Not OK.
            var okFilter = filter.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault(item =>
                item.Value is string value && value == "OK");

            if (okFilter is null)
                return "All";

            return okFilter.Operator == FilterOperator.IsEqualTo
                ? "OK"
                : "Not OK";
        }

        /// <summary>
        /// Applies a simple endReason filter.
        /// </summary>
        /// <param name="filter">The composite filter owned by the Telerik grid.</param>
        /// <param name="value">The selected filter option.</param>
        private static void SetEndReasonFilter(CompositeFilterDescriptor filter, string value)
        {
            // Clearing first makes each choice replace the previous one rather than stack on it.
            // Or is needed so the two Not OK conditions below widen the match instead of narrowing
            // it.
            filter.FilterDescriptors.Clear();
            filter.LogicalOperator = FilterCompositionLogicalOperator.Or;

            if (value == "All")
                return;

            filter.FilterDescriptors.Add(new FilterDescriptor(
                "EndReason",
                value == "OK" ? FilterOperator.IsEqualTo : FilterOperator.IsNotEqualTo,
                "OK"));

            // Not OK also matches records with no end reason, in line with the column template,
            // which shows the warning icon for anything other than "OK", null included. By SQL
            // null semantics, a not-equal test alone would leave null rows out.
            if(value=="Not OK")
                filter.FilterDescriptors.Add(new FilterDescriptor(
                    "EndReason",
                    FilterOperator.IsNull,
                    null));
        }

        /// <summary>
        /// Handles grid read requests and maps Telerik paging/filtering to the PostgreSQL repository.
        /// </summary>
        /// <param name="arg">Telerik read event containing the page size, page number and filters.</param>
        private async Task OnGridRead(GridReadEventArgs arg)
        {
            try
            {
                var records = arg.Request.PageSize;
                // Pages are 1-based. For example, page 3 with 25 rows skips 50 records.
                var skip = (arg.Request.Page - 1) * arg.Request.PageSize;
                var filter = TelerikFilterToPostgreSqlConverter.Convert<GatewayCallActivityCdrModel>(arg.Request.Filters);

                arg.Data = await ReportsCdrRepository.GetCdrs(records,
                    skip,
                    filter);
                // The count uses the same filter as the page query, so the pager total matches the
                // filtered rows.
                arg.Total = await ReportsCdrRepository.GetCdrCount(filter);
            }
            catch (Exception ex)
            {
                Logger.JalviviaError($"Failed to load CDRs: {ex.Message}");
            }
        }
    }
}
