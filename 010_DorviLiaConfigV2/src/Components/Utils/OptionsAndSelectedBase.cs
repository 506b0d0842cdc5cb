/*
 * Base component for a two-grid picker. Data holds the available options and SelectedData holds
 * the chosen ones, and both lists are changed in place. Items move between them by row
 * drag-and-drop or by transfer buttons that act on the grids' selections. Each move ends by
 * rebinding both grids and raising OnUpdate. Moves into the second grid first raise
 * OnTransferToSecondGrid, and the handler can cancel them. IncreasePriority and DecreasePriority
 * reorder SelectedData by swapping neighbours.
 */
using Microsoft.AspNetCore.Components;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Utils;

public class OptionsAndSelectedBase<T> : ComponentBase
{

    /// <summary>
    /// The lists are mutated rather than replaced, so the parent's own lists reflect every move.
    /// </summary>
    [Parameter]
    public required List<T> Data { get; set; }
    [Parameter]
    public required List<T> SelectedData { get; set; }


    [Parameter]
    public string ValueField { get; set; } = string.Empty;
    [Parameter]
    public string LabelField { get; set; } = string.Empty;

    [Parameter]
    public string HeaderOptionsGrid { get; set; } = string.Empty;
    [Parameter]
    public string HeaderSelectedGrid { get; set; } = string.Empty;

    [Parameter]
    public bool Pageable { get; set; }

    [Parameter]
    public int PageSize { get; set; } = 10;

    [Parameter]
    public EventCallback<int> OnPageChange { get; set; }

    [Parameter]
    public bool PriorityList { get; set; }

    [Parameter]
    public EventCallback<OptionsSelectTransferEventArgs<T>> OnTransferToSecondGrid { get; set; }

    [Parameter]
    public EventCallback OnUpdate { get; set; }

    [Parameter]
    public RenderFragment? FirstGridColumns { get; set; }
    [Parameter]
    public RenderFragment? SecondGridColumns { get; set; }

    [Parameter]
    public RenderFragment? FirstGridHeader { get; set; }

    /// <summary>
    /// Re-sent through OnPageChange after each drop, so the parent can reload the page it is
    /// showing.
    /// </summary>
    protected int CurrentPage { get; set; } = 1;

    protected void OnPageChangeHandler(int page)
    {
        OnPageChange.InvokeAsync(page);
        CurrentPage = page;
    }

    protected TelerikGrid<T>? _firstGridRef { get; set; }
    protected TelerikGrid<T>? _secondGridRef { get; set; }
    protected IEnumerable<T> _selectedItemsSecondGrid { get; set; } = [];

    /// <summary>
    /// Handles rows dragged out of the first grid. The destination may be the second grid, or the
    /// first grid itself when rows are reordered there.
    /// </summary>
    protected async Task OnRowDropHandler(GridRowDropEventArgs<T> args)
    {
        if (args.DestinationGrid == _secondGridRef)
        {
            var optArgs = new OptionsSelectTransferEventArgs<T>
            {
                Items = args.Items
            };
            await OnTransferToSecondGrid.InvokeAsync(optArgs);
            if (optArgs.Cancel)
            {
                return;
            }
        }

        // Dragged rows are removed before InsertItem runs, so IndexOf finds the drop target's
        // position without them. This makes reordering within the same list land correctly.
        foreach (var g in args.Items)
        {
            Data.Remove(g);
        }

        InsertItem(args);

        _firstGridRef?.Rebind();
        _secondGridRef?.Rebind();
        await OnUpdate.InvokeAsync();
    }

    /// <summary>
    /// Rows dragged out of the second grid go back without any veto.
    /// </summary>
    protected async Task OnRowDropSecondGridHandler(GridRowDropEventArgs<T> args)
    {
        foreach (var g in args.Items)
        {
            SelectedData.Remove(g);
        }

        InsertItem(args);
        _firstGridRef?.Rebind();
        _secondGridRef?.Rebind();
        await OnUpdate.InvokeAsync();
    }

    /// <summary>
    /// Inserts at the front and skips rows already present. For example, selecting A and B when
    /// SelectedData is [B, C] gives [A, B, C].
    /// </summary>
    protected async Task TransferAllSelectedToSecondGrid()
    {
        if (_firstGridRef != null)
        {
            var optArgs = new OptionsSelectTransferEventArgs<T>
            {
                Items = _firstGridRef.SelectedItems
            };
            await OnTransferToSecondGrid.InvokeAsync(optArgs);
            if (!optArgs.Cancel)
            {
                foreach (var g in _firstGridRef.SelectedItems)
                {
                    Data.Remove(g);
                }

                SelectedData.InsertRange(0, _firstGridRef.SelectedItems.Where(x => !SelectedData.Contains(x)));
            }
        }
        // Rebind and OnUpdate still run when the transfer was cancelled or no grid is attached.
        _firstGridRef?.Rebind();
        _secondGridRef?.Rebind();
        await OnUpdate.InvokeAsync();
    }
    protected async Task TransferAllSelectedToFirstGrid()
    {
        if (_secondGridRef != null)
        {
            foreach (var g in _secondGridRef.SelectedItems)
            {
                SelectedData.Remove(g);
            }

            Data.InsertRange(0, _secondGridRef.SelectedItems.Where(x => !Data.Contains(x)));
        }

        _firstGridRef?.Rebind();
        _secondGridRef?.Rebind();
        await OnUpdate.InvokeAsync();
    }

    /// <summary>
    /// Swaps the row with the one above. Example: [A, B, C] with C gives [A, C, B]. Index 0 and a
    /// missing item (-1) leave the order unchanged.
    /// </summary>
    protected async Task IncreasePriority(GridCommandEventArgs args)
    {
        if (_secondGridRef == null)
        {
            return;
        }
        var item = (T)args.Items.First();
        var index = SelectedData.FindIndex(x => Equals(x, item));
        if (index > 0)
        {
            (SelectedData[index - 1], SelectedData[index]) = (SelectedData[index], SelectedData[index - 1]);
        }

        // Keeps the moved row selected in the second grid after the rebind.
        _selectedItemsSecondGrid = new[] { item };

        _secondGridRef?.Rebind();
        await OnUpdate.InvokeAsync();
    }

    /// <summary>
    /// Swaps the row with the one below. Example: [A, B, C] with A gives [B, A, C]. The last row
    /// stays where it is.
    /// </summary>
    protected async Task DecreasePriority(GridCommandEventArgs args)
    {
        var item = (T)args.Items.First();
        var index = SelectedData.FindIndex(x => Equals(x, item));
        if (index < SelectedData.Count - 1)
        {
            (SelectedData[index + 1], SelectedData[index]) = (SelectedData[index], SelectedData[index + 1]);
        }

        _selectedItemsSecondGrid = new[] { item };

        _secondGridRef?.Rebind();
        await OnUpdate.InvokeAsync();
    }

    private void InsertItem(GridRowDropEventArgs<T> args)
    {
        // Only a drop on the first grid targets Data. Any other destination targets SelectedData.
        var dest = args.DestinationGrid == _firstGridRef
            ? Data
            : SelectedData;
        // A drop with no target row inserts at the start. Otherwise rows go before the target, or
        // one position later for After. Example: dest [A, B, C], dropping X after B gives index 2
        // and [A, B, X, C].
        var dropIndex = 0;
        if (args.DestinationItem is not null)
        {
            dropIndex = dest.IndexOf(args.DestinationItem);
            if (args.DropPosition == GridRowDropPosition.After)
            {
                ++dropIndex;
            }
        }

        dest.InsertRange(dropIndex, args.Items);
        OnPageChange.InvokeAsync(CurrentPage);
    }

    /// <summary>
    /// Lets a parent holding a reference refresh the first grid after changing Data itself.
    /// </summary>
    public void RebindFirstGrid()
    {
        _firstGridRef?.Rebind();
    }
}
