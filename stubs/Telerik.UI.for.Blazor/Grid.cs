// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// TelerikGrid renders a table of its Data (or of what OnRead gives) with its columns, and runs paging,
// sorting, filtering, selection, the edit commands, row drag and drop and its state.
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace Telerik.Blazor.Components
{
    public class GridReadEventArgs
    {
        public DataSourceRequest Request { get; set; } = new();
        public System.Collections.IEnumerable? Data { get; set; }
        public int Total { get; set; }
    }

    public class GridCommandEventArgs
    {
        public IEnumerable<object> Items { get; set; } = Array.Empty<object>();
        public bool IsNew { get; set; }
        public bool IsCancelled { get; set; }
    }

    public class GridRowDropEventArgs<TItem>
    {
        public IEnumerable<TItem> Items { get; set; } = Array.Empty<TItem>();
        public TItem? DestinationItem { get; set; }
        public TelerikGrid<TItem>? DestinationGrid { get; set; }
        public GridRowDropPosition DropPosition { get; set; }
    }

    public class GridColumnState
    {
        public int Index { get; set; }
        public string? Width { get; set; }
        public bool? Visible { get; set; }
        public bool Locked { get; set; }
        public string? Id { get; set; }
        public string? Field { get; set; }
    }

    public class GridState<TItem>
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public ICollection<SortDescriptor> SortDescriptors { get; set; } = new List<SortDescriptor>();
        public ICollection<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
        public ICollection<GridColumnState> ColumnStates { get; set; } = new List<GridColumnState>();
    }

    public class GridStateEventArgs<TItem>
    {
        public GridState<TItem> GridState { get; set; } = new();
        public string? PropertyName { get; set; }
    }

    public class FilterMenuTemplateContext
    {
        public CompositeFilterDescriptor FilterDescriptor { get; set; } = new();
    }

    public class FilterListOperator
    {
        public string? Text { get; set; }
        public FilterOperator Operator { get; set; }
    }

    /// <summary>What columns, command buttons and settings see of the grid around them.</summary>
    public interface IGridHost
    {
        void AddColumn(GridColumnBase column);
        void RemoveColumn(GridColumnBase column);
        void ColumnChanged();
        void Settings(List<int?>? pageSizes = null, PagerPosition? position = null, PagerInputType? inputType = null, string? dragClueField = null);
        bool IsEditing(object? item);
        Task RunCommand(string? command, object? item, EventCallback<GridCommandEventArgs> onClick);
    }

    /// <summary>The row a command button stands in (null in the toolbar).</summary>
    public class GridRowContext
    {
        public object? Item { get; init; }
    }

    public abstract class GridColumnBase : ComponentBase, IDisposable
    {
        [CascadingParameter] internal IGridHost? Grid { get; set; }
        [Parameter] public string? Id { get; set; }
        [Parameter] public string? Title { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public bool ShowColumnMenu { get; set; } = true;
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? AdditionalAttributes { get; set; }

        internal int Index { get; set; } = -1;
        internal bool? StateVisible { get; set; }
        internal string? StateWidth { get; set; }
        internal bool Shown => StateVisible ?? Visible;
        internal string? ShownWidth => StateWidth ?? Width;
        private string? _signature;

        protected virtual string Signature => $"{Title}|{Width}|{Visible}";

        protected override void OnInitialized() => Grid?.AddColumn(this);

        protected override void OnParametersSet()
        {
            if (_signature != null && _signature != Signature) Grid?.ColumnChanged();
            _signature = Signature;
        }

        public void Dispose() => Grid?.RemoveColumn(this);
    }

    public class GridColumn : GridColumnBase
    {
        [Parameter] public string? Field { get; set; }
        [Parameter] public bool VisibleInColumnChooser { get; set; } = true;
        [Parameter] public bool Filterable { get; set; } = true;
        [Parameter] public bool Sortable { get; set; } = true;
        [Parameter] public bool Editable { get; set; } = true;
        [Parameter] public bool Reorderable { get; set; } = true;
        [Parameter] public bool Resizable { get; set; } = true;
        [Parameter] public RenderFragment<object>? Template { get; set; }
        [Parameter] public RenderFragment? HeaderTemplate { get; set; }
        [Parameter] public RenderFragment? FooterTemplate { get; set; }
        [Parameter] public RenderFragment<FilterMenuTemplateContext>? FilterMenuTemplate { get; set; }
        [Parameter] public FilterOperator? DefaultFilterOperator { get; set; }
        [Parameter] public List<FilterListOperator>? FilterOperators { get; set; }

        protected override string Signature => base.Signature + "|" + Field;
    }

    public class GridCommandColumn : GridColumnBase
    {
        [Parameter] public bool ShowColumnChooser { get; set; } = true;
        [Parameter] public RenderFragment? ChildContent { get; set; }
        /// <summary>Per-row content in place of ChildContent; the context is the row's item.</summary>
        [Parameter] public RenderFragment<object>? Template { get; set; }
    }

    public class GridCommandButton : ComponentBase
    {
        [CascadingParameter] internal IGridHost? Grid { get; set; }
        [CascadingParameter] internal GridRowContext? Row { get; set; }
        [Parameter] public string? Command { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnClick { get; set; }
        [Parameter] public object? Icon { get; set; }
        [Parameter] public string? ThemeColor { get; set; } = "base";
        [Parameter] public string? FillMode { get; set; } = "solid";
        [Parameter] public string? Size { get; set; } = "md";
        [Parameter] public string? Class { get; set; }
        [Parameter] public string? Id { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public bool ShowInEdit { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            bool editing = Row != null && Grid?.IsEditing(Row.Item) == true;
            bool editCommand = Command is "Save" or "Cancel";
            if (Row != null && (editCommand ? !editing : editing && !ShowInEdit)) return;
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Id", Id);
            builder.AddComponentParameter(2, "Icon", Icon);
            builder.AddComponentParameter(3, "ThemeColor", ThemeColor);
            builder.AddComponentParameter(4, "FillMode", FillMode);
            builder.AddComponentParameter(5, "Size", Size);
            builder.AddComponentParameter(6, "Class", Class);
            builder.AddComponentParameter(7, "Enabled", Enabled);
            builder.AddComponentParameter(8, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Grid?.RunCommand(Command, Row?.Item, OnClick) ?? OnClick.InvokeAsync(new GridCommandEventArgs())));
            builder.AddComponentParameter(10, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
    }

    public class GridPagerSettings : ComponentBase
    {
        [CascadingParameter] internal IGridHost? Grid { get; set; }
        [Parameter] public PagerInputType InputType { get; set; }
        [Parameter] public List<int?>? PageSizes { get; set; }
        [Parameter] public PagerPosition Position { get; set; }

        protected override void OnParametersSet() => Grid?.Settings(PageSizes, Position, InputType);
    }

    public class GridColumnMenuSettings : ComponentBase
    {
        /// <summary>
        /// Nothing reads this setting, and the stub draws no column menu at all, so ShowColumnMenu
        /// on the grid and its columns has no effect here. Telerik's grid opens a menu of sort,
        /// filter and column options.
        /// </summary>
        [Parameter] public bool Sortable { get; set; } = true;
    }

    public class GridRowDraggableSettings : ComponentBase
    {
        [CascadingParameter] internal IGridHost? Grid { get; set; }
        [Parameter] public string? DragClueField { get; set; }

        protected override void OnParametersSet() => Grid?.Settings(dragClueField: DragClueField);
    }

    public class TelerikGrid<TItem> : ComponentBase, IGridHost
    {
        [CascadingParameter] private DialogFactory? Dialogs { get; set; }
        [Parameter] public IEnumerable<TItem>? Data { get; set; }
        [Parameter] public EventCallback<GridReadEventArgs> OnRead { get; set; }
        [Parameter] public bool Pageable { get; set; }
        [Parameter] public int Page { get; set; } = 1;
        [Parameter] public EventCallback<int> PageChanged { get; set; }
        [Parameter] public EventCallback<int> OnPageChange { get; set; }
        [Parameter] public int PageSize { get; set; } = 10;
        [Parameter] public EventCallback<int> PageSizeChanged { get; set; }
        [Parameter] public bool Sortable { get; set; }
        [Parameter] public SortMode SortMode { get; set; }
        [Parameter] public GridFilterMode FilterMode { get; set; }
        [Parameter] public FilterMenuType FilterMenuType { get; set; }
        [Parameter] public GridEditMode EditMode { get; set; }
        [Parameter] public GridSelectionMode SelectionMode { get; set; }
        [Parameter] public IEnumerable<TItem> SelectedItems { get; set; } = Array.Empty<TItem>();
        [Parameter] public EventCallback<IEnumerable<TItem>> SelectedItemsChanged { get; set; }
        [Parameter] public bool ConfirmDelete { get; set; }
        /// <summary>
        /// Resizable, Reorderable and Groupable are accepted but never read in this stub. There are
        /// no column resize or drag handles and no group panel, all of which Telerik's grid
        /// provides.
        /// </summary>
        [Parameter] public bool Resizable { get; set; }
        [Parameter] public bool Reorderable { get; set; }
        [Parameter] public bool ShowColumnMenu { get; set; }
        [Parameter] public bool Groupable { get; set; }
        [Parameter] public decimal? RowHeight { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public GridScrollMode ScrollMode { get; set; }
        [Parameter] public bool AutoGenerateColumns { get; set; }
        [Parameter] public bool EnableLoaderContainer { get; set; } = true;
        [Parameter] public string? Class { get; set; }
        [Parameter] public bool RowDraggable { get; set; }
        [Parameter] public EventCallback<GridRowDropEventArgs<TItem>> OnRowDrop { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnAdd { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnCreate { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnUpdate { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnDelete { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnEdit { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnCancel { get; set; }
        [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateChanged { get; set; }
        [Parameter] public RenderFragment<TItem>? DetailTemplate { get; set; }
        [Parameter] public RenderFragment? NoDataTemplate { get; set; }
        [Parameter] public RenderFragment? GridToolBarTemplate { get; set; }
        [Parameter] public RenderFragment? GridColumns { get; set; }
        [Parameter] public RenderFragment? GridSettings { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? AdditionalAttributes { get; set; }

        private static (TelerikGrid<TItem> Grid, TItem Item)? s_dragged;

        private readonly List<GridColumnBase> _columns = new();
        private readonly List<GridColumn> _generated = new();
        private readonly List<SortDescriptor> _sorts = new();
        private readonly Dictionary<GridColumn, CompositeFilterDescriptor> _columnFilters = new();
        private readonly List<IFilterDescriptor> _otherFilters = new();
        private readonly HashSet<object?> _expanded = new();
        private List<int?>? _pageSizes;
        private PagerPosition _pagerPosition;
        private List<TItem> _view = new();
        private int _total;
        private bool _loading;
        private bool _readOnce;
        private TItem? _editItem;
        private object? _editOriginal;
        private bool _editIsNew;
        private List<ValidationResult> _editErrors = new();

        void IGridHost.AddColumn(GridColumnBase column)
        {
            _columns.Add(column);
            StateHasChanged();
        }

        void IGridHost.RemoveColumn(GridColumnBase column)
        {
            _columns.Remove(column);
            StateHasChanged();
        }

        void IGridHost.ColumnChanged() => StateHasChanged();

        /// <summary>
        /// Only the page sizes and the pager position are kept. The stub ignores inputType, so the
        /// pager never shows a typed page input, and it ignores dragClueField, so dragged rows show
        /// no clue text, unlike Telerik's grid.
        /// </summary>
        void IGridHost.Settings(List<int?>? pageSizes, PagerPosition? position, PagerInputType? inputType, string? dragClueField)
        {
            if (pageSizes != null) _pageSizes = pageSizes;
            if (position != null) _pagerPosition = position.Value;
        }

        bool IGridHost.IsEditing(object? item) => item != null && _editItem != null && ReferenceEquals(item, _editItem);

        private IEnumerable<GridColumnBase> ShownColumns => _columns.Concat(_generated)
            .Select((c, i) => (Column: c, Order: c.Index >= 0 ? c.Index : i)).OrderBy(x => x.Order).Select(x => x.Column).Where(c => c.Shown);

        /// <summary>
        /// With virtual scrolling the request carries no page size, so this stub renders every row
        /// in one table. Telerik's grid renders only the rows in view and loads more while
        /// scrolling.
        /// </summary>
        private DataSourceRequest BuildRequest() => new()
        {
            Page = Page,
            PageSize = Pageable && ScrollMode != GridScrollMode.Virtual ? PageSize : 0,
            Skip = Pageable ? (Page - 1) * PageSize : 0,
            Sorts = _sorts.ToList(),
            Filters = _columnFilters.Values.Where(f => f.FilterDescriptors.Count > 0).Cast<IFilterDescriptor>().Concat(_otherFilters).ToList()
        };

        protected override async Task OnParametersSetAsync()
        {
            if (AutoGenerateColumns && _generated.Count == 0)
            {
                foreach (var property in typeof(TItem).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
#pragma warning disable BL0005 // the grid makes these columns itself
                    var column = new GridColumn { Field = property.Name, Title = property.Name };
#pragma warning restore BL0005
                    _generated.Add(column);
                }
            }
            if (OnRead.HasDelegate)
            {
                if (!_readOnce)
                {
                    _readOnce = true;
                    await ReadAsync();
                }
            }
            else
            {
                Process();
            }
        }

        private void Process()
        {
            var result = (Data ?? Enumerable.Empty<TItem>()).ToDataSourceResult(BuildRequest());
            _view = result.Data.Cast<TItem>().ToList();
            _total = result.Total;
        }

        private async Task ReadAsync()
        {
            var args = new GridReadEventArgs { Request = BuildRequest() };
            _loading = true;
            StateHasChanged();
            try
            {
                await OnRead.InvokeAsync(args);
            }
            finally
            {
                _loading = false;
            }
            _view = args.Data?.Cast<TItem>().ToList() ?? new List<TItem>();
            _total = args.Total;
        }

        /// <summary>Reads the data again (OnRead or Data) and renders it.</summary>
        public void Rebind()
        {
            if (OnRead.HasDelegate)
            {
                _ = InvokeAsync(async () =>
                {
                    await ReadAsync();
                    StateHasChanged();
                });
            }
            else
            {
                Process();
                StateHasChanged();
            }
        }

        private async Task DataChangedAsync(string propertyName)
        {
            if (OnRead.HasDelegate) await ReadAsync();
            else Process();
            await OnStateChanged.InvokeAsync(new GridStateEventArgs<TItem> { GridState = GetState(), PropertyName = propertyName });
            StateHasChanged();
        }

        public GridState<TItem> GetState() => new()
        {
            Page = Page,
            PageSize = PageSize,
            SortDescriptors = _sorts.Select(s => new SortDescriptor(s.Member, s.SortDirection)).ToList(),
            FilterDescriptors = BuildRequest().Filters.ToList(),
            ColumnStates = _columns.Concat(_generated).Select((c, i) => new GridColumnState
            {
                Index = c.Index >= 0 ? c.Index : i,
                Width = c.ShownWidth,
                Visible = c.Shown,
                Id = c.Id,
                Field = (c as GridColumn)?.Field
            }).ToList()
        };

        public async Task SetStateAsync(GridState<TItem>? state)
        {
            state ??= new GridState<TItem>();
            if (state.Page.HasValue) Page = state.Page.Value;
            if (state.PageSize.HasValue) PageSize = state.PageSize.Value;
            _sorts.Clear();
            _sorts.AddRange(state.SortDescriptors ?? new List<SortDescriptor>());
            _columnFilters.Clear();
            _otherFilters.Clear();
            foreach (var filter in state.FilterDescriptors ?? new List<IFilterDescriptor>())
            {
                var member = filter is CompositeFilterDescriptor c ? c.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault()?.Member : (filter as FilterDescriptor)?.Member;
                var column = _columns.OfType<GridColumn>().FirstOrDefault(col => col.Field != null && col.Field == member);
                if (column != null && filter is CompositeFilterDescriptor composite) _columnFilters[column] = composite;
                else _otherFilters.Add(filter);
            }
            foreach (var column in _columns.Concat(_generated))
            {
                var columnState = state.ColumnStates?.FirstOrDefault(s =>
                    (s.Field != null && s.Field == (column as GridColumn)?.Field) || (s.Id != null && s.Id == column.Id));
                if (columnState == null) continue;
                column.Index = columnState.Index;
                column.StateVisible = columnState.Visible;
                column.StateWidth = columnState.Width;
            }
            if (OnRead.HasDelegate) await ReadAsync();
            else Process();
            StateHasChanged();
        }

        private async Task GoToPage(int page)
        {
            int pages = Math.Max(1, (int)Math.Ceiling(_total / (double)Math.Max(1, PageSize)));
            page = Math.Clamp(page, 1, pages);
            if (page == Page) return;
            Page = page;
            await PageChanged.InvokeAsync(page);
            await OnPageChange.InvokeAsync(page);
            await DataChangedAsync(nameof(Page));
        }

        private async Task SetPageSize(int pageSize)
        {
            PageSize = pageSize;
            Page = 1;
            await PageSizeChanged.InvokeAsync(pageSize);
            await PageChanged.InvokeAsync(1);
            await DataChangedAsync(nameof(PageSize));
        }

        private async Task SortBy(GridColumn column)
        {
            var current = _sorts.FirstOrDefault(s => s.Member == column.Field);
            if (SortMode != SortMode.Multiple) _sorts.RemoveAll(s => s != current);
            if (current == null) _sorts.Add(new SortDescriptor(column.Field!, ListSortDirection.Ascending));
            else if (current.SortDirection == ListSortDirection.Ascending) current.SortDirection = ListSortDirection.Descending;
            else _sorts.Remove(current);
            await DataChangedAsync("SortDescriptors");
        }

        private CompositeFilterDescriptor ColumnFilter(GridColumn column)
        {
            if (!_columnFilters.TryGetValue(column, out var filter))
            {
                filter = new CompositeFilterDescriptor();
                _columnFilters[column] = filter;
            }
            return filter;
        }

        private FilterOperator DefaultOperator(GridColumn column) =>
            column.DefaultFilterOperator ?? column.FilterOperators?.FirstOrDefault()?.Operator
            ?? (FieldType(column.Field) == typeof(string) ? FilterOperator.Contains : FilterOperator.IsEqualTo);

        private async Task FilterBy(GridColumn column, string? text, FilterOperator? op = null)
        {
            var filter = ColumnFilter(column);
            var current = filter.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault();
            var oper = op ?? current?.Operator ?? DefaultOperator(column);
            filter.FilterDescriptors.Clear();
            if (!string.IsNullOrEmpty(text) || oper is FilterOperator.IsNull or FilterOperator.IsNotNull or FilterOperator.IsEmpty
                or FilterOperator.IsNotEmpty or FilterOperator.IsNullOrEmpty or FilterOperator.IsNotNullOrEmpty)
            {
                filter.FilterDescriptors.Add(new FilterDescriptor(column.Field!, oper, ConvertText(FieldType(column.Field), text)) { MemberType = FieldType(column.Field) });
            }
            Page = 1;
            await DataChangedAsync("FilterDescriptors");
        }

        private static Type? FieldType(string? field)
        {
            var type = field == null ? null : typeof(TItem).GetProperty(field)?.PropertyType;
            return type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
        }

        private static object? ConvertText(Type? type, string? text)
        {
            if (text == null || type == null || type == typeof(string)) return text;
            try
            {
                return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Each click toggles one row in or out of the selection, even in Multiple mode. Telerik's
        /// grid instead replaces the selection on a plain click and adds rows only with Ctrl or
        /// Shift.
        /// </summary>
        private async Task ToggleSelection(TItem item)
        {
            if (SelectionMode == GridSelectionMode.None) return;
            var selected = SelectedItems.ToList();
            if (!selected.Remove(item))
            {
                if (SelectionMode == GridSelectionMode.Single) selected.Clear();
                selected.Add(item);
            }
            SelectedItems = selected;
            await SelectedItemsChanged.InvokeAsync(selected);
        }

        async Task IGridHost.RunCommand(string? command, object? item, EventCallback<GridCommandEventArgs> onClick)
        {
            var args = new GridCommandEventArgs { Items = item == null ? Array.Empty<object>() : new[] { item }, IsNew = _editIsNew && item != null && ReferenceEquals(item, _editItem) };
            if (command == "Add")
            {
                var added = Activator.CreateInstance<TItem>();
                args = new GridCommandEventArgs { Items = new object[] { added! }, IsNew = true };
            }
            await onClick.InvokeAsync(args);
            if (args.IsCancelled) return;
            switch (command)
            {
                case "Add":
                    await OnAdd.InvokeAsync(args);
                    if (!args.IsCancelled && EditMode != GridEditMode.None)
                    {
                        // Popup editing is treated like inline editing here, with the row itself
                        // turning into editors. Telerik's grid opens the edited item in a popup
                        // form instead.
                        StartEdit((TItem)args.Items.First(), null, true);
                    }
                    break;
                case "Edit":
                    await OnEdit.InvokeAsync(args);
                    if (!args.IsCancelled && item is TItem toEdit) StartEdit(Clone(toEdit), toEdit, false);
                    break;
                case "Save":
                    if (_editItem == null) break;
                    _editErrors = new List<ValidationResult>();
                    if (!Validator.TryValidateObject(_editItem, new ValidationContext(_editItem), _editErrors, true)) break;
                    args = new GridCommandEventArgs { Items = new object[] { _editItem }, IsNew = _editIsNew };
                    await (_editIsNew ? OnCreate : OnUpdate).InvokeAsync(args);
                    if (!args.IsCancelled) EndEdit();
                    break;
                case "Cancel":
                    await OnCancel.InvokeAsync(args);
                    if (!args.IsCancelled) EndEdit();
                    break;
                case "Delete":
                    if (ConfirmDelete && Dialogs != null && !await Dialogs.ConfirmAsync("Are you sure you want to delete this item?", "Delete")) break;
                    await OnDelete.InvokeAsync(args);
                    break;
                default:
                    StateHasChanged();
                    return;
            }
            if (command != "Add" && command != "Edit" || args.IsCancelled) Rebind();
            StateHasChanged();
        }

        private void StartEdit(TItem item, object? original, bool isNew)
        {
            _editItem = item;
            _editOriginal = original;
            _editIsNew = isNew;
            _editErrors = new List<ValidationResult>();
        }

        private void EndEdit()
        {
            _editItem = default;
            _editOriginal = null;
            _editIsNew = false;
            _editErrors = new List<ValidationResult>();
        }

        private static TItem Clone(TItem item) =>
            (TItem)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(item, null)!;

        private async Task Drop(TItem? destination, DragEventArgs e)
        {
            if (s_dragged is not { } dragged) return;
            s_dragged = null;
            var source = dragged.Grid;
            var items = source.SelectedItems.Contains(dragged.Item) ? source.SelectedItems.ToList() : new List<TItem> { dragged.Item };
            var args = new GridRowDropEventArgs<TItem>
            {
                Items = items,
                DestinationItem = destination,
                DestinationGrid = this,
                DropPosition = destination == null ? GridRowDropPosition.Over : (e.OffsetY > (double)(RowHeight ?? 36m) / 2 ? GridRowDropPosition.After : GridRowDropPosition.Before)
            };
            await source.InvokeAsync(() => source.OnRowDrop.InvokeAsync(args));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var columns = ShownColumns.ToList();
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", Markup.Css("k-grid", Class));
            builder.AddAttribute(3, "style", Markup.Style(("height", Height), ("overflow", Height != null ? "auto" : null)));
            builder.OpenComponent<CascadingValue<IGridHost>>(4);
            builder.AddComponentParameter(5, "Value", this);
            builder.AddComponentParameter(6, "IsFixed", true);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, GridSettings);
                b.AddContent(1, GridColumns);
                if (GridToolBarTemplate != null)
                {
                    b.OpenElement(2, "div");
                    b.AddAttribute(3, "class", "k-toolbar k-grid-toolbar");
                    b.AddContent(4, GridToolBarTemplate);
                    b.CloseElement();
                }
            }));
            builder.CloseComponent();
            if (Pageable && _pagerPosition != PagerPosition.Bottom) BuildPager(builder);
            builder.OpenElement(8, "table");
            builder.AddAttribute(9, "class", "k-grid-table k-table");
            BuildHeader(builder, columns);
            builder.OpenElement(10, "tbody");
            if (RowDraggable) BuildDropTarget(builder, default);
            var rows = _view.ToList();
            if (_editIsNew && _editItem != null) rows.Insert(0, _editItem);
            foreach (var item in rows)
            {
                BuildRow(builder, columns, item);
            }
            if (rows.Count == 0)
            {
                builder.OpenElement(11, "tr");
                builder.AddAttribute(12, "class", "k-grid-norecords");
                builder.OpenElement(13, "td");
                builder.AddAttribute(14, "colspan", Math.Max(1, columns.Count));
                if (NoDataTemplate != null) builder.AddContent(15, NoDataTemplate);
                else builder.AddContent(16, "No records available.");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (columns.OfType<GridColumn>().Any(c => c.FooterTemplate != null))
            {
                builder.OpenElement(18, "tfoot");
                builder.OpenElement(19, "tr");
                builder.AddAttribute(20, "class", "k-footer-template");
                if (DetailTemplate != null)
                {
                    builder.OpenElement(21, "td");
                    builder.CloseElement();
                }
                foreach (var column in columns)
                {
                    builder.OpenElement(22, "td");
                    builder.SetKey(column);
                    builder.AddContent(23, (column as GridColumn)?.FooterTemplate);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (Pageable && _pagerPosition != PagerPosition.Top) BuildPager(builder);
            if (_loading && EnableLoaderContainer)
            {
                builder.OpenComponent<TelerikLoaderContainer>(17);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        private void BuildDropTarget(RenderTreeBuilder builder, TItem? item)
        {
            builder.AddAttribute(0, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => { }));
            builder.AddEventPreventDefaultAttribute(1, "ondragover", true);
            builder.AddAttribute(2, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => Drop(item, e)));
            builder.AddEventStopPropagationAttribute(3, "ondrop", item != null);
        }

        private void BuildHeader(RenderTreeBuilder builder, List<GridColumnBase> columns)
        {
            builder.OpenElement(0, "thead");
            builder.OpenElement(1, "tr");
            if (DetailTemplate != null)
            {
                builder.OpenElement(2, "th");
                builder.AddAttribute(3, "class", "k-hierarchy-cell");
                builder.CloseElement();
            }
            foreach (var column in columns)
            {
                var dataColumn = column as GridColumn;
                var sort = dataColumn == null ? null : _sorts.FirstOrDefault(s => s.Member == dataColumn.Field);
                bool sortable = Sortable && dataColumn is { Sortable: true, Field: not null };
                builder.OpenElement(4, "th");
                builder.SetKey(column);
                builder.AddAttribute(5, "class", Markup.Css("k-header", sortable ? "k-sortable" : null, sort != null ? "k-sorted" : null));
                builder.AddAttribute(6, "style", Markup.Style(("width", column.ShownWidth)));
                if (sort != null) builder.AddAttribute(7, "aria-sort", sort.SortDirection == ListSortDirection.Ascending ? "ascending" : "descending");
                if (sortable) builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => SortBy(dataColumn!)));
                if (dataColumn?.HeaderTemplate != null) builder.AddContent(9, dataColumn.HeaderTemplate);
                else builder.AddContent(10, column.Title ?? dataColumn?.Field);
                if (sort != null) Markup.Icon(builder, sort.SortDirection == ListSortDirection.Ascending ? SvgIcons.SvgIcon.ArrowUp : SvgIcons.SvgIcon.ArrowDown);
                // In FilterMenu mode the stub puts the filter input straight into the header cell.
                // Telerik's grid shows a filter icon there that opens a popup with operators and
                // Filter and Clear buttons.
                if (FilterMode == GridFilterMode.FilterMenu && dataColumn is { Filterable: true, Field: not null }) BuildFilter(builder, dataColumn);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (FilterMode == GridFilterMode.FilterRow)
            {
                builder.OpenElement(11, "tr");
                builder.AddAttribute(12, "class", "k-filter-row");
                if (DetailTemplate != null)
                {
                    builder.OpenElement(13, "td");
                    builder.CloseElement();
                }
                foreach (var column in columns)
                {
                    builder.OpenElement(14, "td");
                    builder.SetKey(column);
                    if (column is GridColumn { Filterable: true, Field: not null } dataColumn) BuildFilter(builder, dataColumn);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void BuildFilter(RenderTreeBuilder builder, GridColumn column)
        {
            var filter = ColumnFilter(column);
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "k-filtercell");
            builder.AddEventStopPropagationAttribute(2, "onclick", true);
            if (column.FilterMenuTemplate != null)
            {
                builder.AddContent(3, column.FilterMenuTemplate(new FilterMenuTemplateContext { FilterDescriptor = filter }));
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "type", "button");
                builder.AddAttribute(6, "class", "k-button k-button-solid k-button-solid-primary");
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => { Page = 1; return DataChangedAsync("FilterDescriptors"); }));
                builder.AddContent(8, "Filter");
                builder.CloseElement();
            }
            else
            {
                var current = filter.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault();
                if (column.FilterOperators is { Count: > 1 })
                {
                    builder.OpenElement(9, "select");
                    builder.AddAttribute(10, "class", "k-dropdownlist");
                    builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                        FilterBy(column, current?.Value?.ToString(), Enum.Parse<FilterOperator>(e.Value?.ToString() ?? nameof(FilterOperator.Contains)))));
                    foreach (var op in column.FilterOperators)
                    {
                        builder.OpenElement(12, "option");
                        builder.AddAttribute(13, "value", op.Operator.ToString());
                        builder.AddAttribute(14, "selected", (current?.Operator ?? DefaultOperator(column)) == op.Operator);
                        builder.AddContent(15, op.Text ?? op.Operator.ToString());
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(16, "input");
                builder.AddAttribute(17, "type", "text");
                builder.AddAttribute(18, "class", "k-input k-textbox");
                builder.AddAttribute(19, "aria-label", "Filter " + (column.Title ?? column.Field));
                builder.AddAttribute(20, "value", current?.Value?.ToString());
                builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => FilterBy(column, e.Value?.ToString())));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void BuildRow(RenderTreeBuilder builder, List<GridColumnBase> columns, TItem item)
        {
            bool editing = _editItem != null && ReferenceEquals(item, _editItem);
            bool editingOriginal = _editOriginal != null && ReferenceEquals(item, _editOriginal);
            var shownItem = editingOriginal ? _editItem! : item;
            editing |= editingOriginal;
            bool selected = SelectedItems.Contains(item);
            builder.OpenElement(0, "tr");
            builder.SetKey(item);
            builder.AddAttribute(1, "class", Markup.Css("k-master-row", selected ? "k-selected" : null, editing ? "k-grid-edit-row" : null));
            builder.AddAttribute(2, "aria-selected", selected);
            if (RowHeight != null) builder.AddAttribute(3, "style", $"height: {RowHeight.Value.ToString(CultureInfo.InvariantCulture)}px;");
            if (SelectionMode != GridSelectionMode.None && !editing) builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => ToggleSelection(item)));
            // Incell editing here starts on a double click and puts the whole row into edit mode.
            // Telerik's grid opens an editor for the clicked cell only, on a single click.
            if (EditMode == GridEditMode.Incell && !editing) builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create(this, () => ((IGridHost)this).RunCommand("Edit", item, default)));
            if (RowDraggable && !editing)
            {
                builder.AddAttribute(6, "draggable", "true");
                builder.AddAttribute(7, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => s_dragged = (this, item)));
                BuildDropTarget(builder, item);
            }
            if (DetailTemplate != null)
            {
                builder.OpenElement(8, "td");
                builder.AddAttribute(9, "class", "k-hierarchy-cell");
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "type", "button");
                builder.AddAttribute(12, "class", "k-button k-button-flat");
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => { if (!_expanded.Remove(item)) _expanded.Add(item); }));
                builder.AddEventStopPropagationAttribute(14, "onclick", true);
                Markup.Icon(builder, _expanded.Contains(item) ? SvgIcons.SvgIcon.ChevronUp : SvgIcons.SvgIcon.ChevronDown);
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var column in columns)
            {
                builder.OpenElement(15, "td");
                builder.SetKey(column);
                if (column is GridCommandColumn commandColumn)
                {
                    builder.AddAttribute(16, "class", "k-command-cell");
                    builder.AddEventStopPropagationAttribute(17, "onclick", true);
                    builder.OpenComponent<CascadingValue<GridRowContext>>(18);
                    builder.AddComponentParameter(19, "Value", new GridRowContext { Item = shownItem });
                    builder.AddComponentParameter(20, "ChildContent", commandColumn.Template != null ? commandColumn.Template(shownItem!) : commandColumn.ChildContent);
                    builder.CloseComponent();
                }
                else if (column is GridColumn dataColumn)
                {
                    if (editing && dataColumn.Editable && dataColumn.Field != null && dataColumn.Template == null)
                    {
                        BuildEditor(builder, dataColumn, shownItem!);
                    }
                    else if (dataColumn.Template != null)
                    {
                        builder.AddContent(21, dataColumn.Template(shownItem!));
                    }
                    else if (dataColumn.Field != null)
                    {
                        var value = QueryableExtensions.GetValue(shownItem, dataColumn.Field);
                        builder.AddContent(22, value is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : value?.ToString());
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            if (editing && _editErrors.Count > 0)
            {
                builder.OpenElement(23, "tr");
                builder.AddAttribute(24, "class", "k-grid-edit-errors");
                builder.OpenElement(25, "td");
                builder.AddAttribute(26, "colspan", columns.Count + (DetailTemplate != null ? 1 : 0));
                foreach (var error in _editErrors)
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "k-form-error");
                    builder.AddContent(29, error.ErrorMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (DetailTemplate != null && _expanded.Contains(item))
            {
                builder.OpenElement(30, "tr");
                builder.AddAttribute(31, "class", "k-detail-row");
                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "colspan", columns.Count + 1);
                builder.AddContent(34, DetailTemplate(item));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void BuildEditor(RenderTreeBuilder builder, GridColumn column, TItem item)
        {
            var property = typeof(TItem).GetProperty(column.Field!);
            if (property == null || !property.CanWrite)
            {
                builder.AddContent(0, property?.GetValue(item)?.ToString());
                return;
            }
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var value = property.GetValue(item);
            bool isBool = type == typeof(bool);
            builder.OpenElement(1, "input");
            // Only text, number and checkbox inputs are used, so dates and enums are edited in a
            // text box. Telerik's grid uses its own editors by field type, such as a DatePicker
            // for DateTime.
            builder.AddAttribute(2, "type", isBool ? "checkbox" : (type.IsPrimitive || type == typeof(decimal)) ? "number" : "text");
            builder.AddAttribute(3, "class", isBool ? "k-checkbox" : "k-input k-textbox");
            builder.AddAttribute(4, "aria-label", column.Title ?? column.Field);
            if (isBool) builder.AddAttribute(5, "checked", value is true);
            else builder.AddAttribute(6, "value", value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString());
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
                object? newValue = isBool ? e.Value is true : ConvertText(type, e.Value?.ToString());
                if (newValue == null || type.IsInstanceOfType(newValue)) property.SetValue(item, newValue);
                if (EditMode == GridEditMode.Incell) await ((IGridHost)this).RunCommand("Save", item, default);
            }));
            builder.CloseElement();
        }

        /// <summary>
        /// This pager shows only First, Previous, Next and Last buttons with a page count. It has
        /// none of the numbered page buttons that Telerik's pager shows by default.
        /// </summary>
        private void BuildPager(RenderTreeBuilder builder)
        {
            int pages = Math.Max(1, (int)Math.Ceiling(_total / (double)Math.Max(1, PageSize)));
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-pager k-grid-pager");
            PagerButton(builder, "First", 1, Page > 1);
            PagerButton(builder, "Previous", Page - 1, Page > 1);
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "k-pager-info");
            builder.AddContent(4, $"Page {Page} of {pages}");
            builder.CloseElement();
            PagerButton(builder, "Next", Page + 1, Page < pages);
            PagerButton(builder, "Last", pages, Page < pages);
            if (_pageSizes is { Count: > 0 })
            {
                builder.OpenElement(5, "select");
                builder.AddAttribute(6, "class", "k-pager-sizes");
                builder.AddAttribute(7, "aria-label", "Items per page");
                builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    SetPageSize(int.TryParse(e.Value?.ToString(), out var size) ? size : Math.Max(1, _total))));
                foreach (var size in _pageSizes)
                {
                    builder.OpenElement(9, "option");
                    builder.AddAttribute(10, "value", size?.ToString() ?? "all");
                    builder.AddAttribute(11, "selected", (size ?? _total) == PageSize);
                    builder.AddContent(12, size?.ToString() ?? "All");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "k-pager-info");
            int first = _total == 0 ? 0 : (Page - 1) * PageSize + 1;
            builder.AddContent(15, $"{first} - {Math.Min(_total, Page * PageSize)} of {_total} items");
            builder.CloseElement();
            builder.CloseElement();
        }

        private void PagerButton(RenderTreeBuilder builder, string title, int page, bool enabled)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "k-pager-nav k-button k-button-flat");
            builder.AddAttribute(3, "title", title);
            builder.AddAttribute(4, "disabled", !enabled);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => GoToPage(page)));
            builder.AddContent(6, title);
            builder.CloseElement();
        }
    }
}
