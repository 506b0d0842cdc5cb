/*
 * Blazor page that lists VMR pools in a grid and lets the user add, edit, delete and reorder them,
 * each change being saved and deployed at once through the config repository. The loaded config
 * and MCU connections are kept in fields. Editing works on a deep clone held in _selectedVmrPool,
 * and every change builds a new pool list and hands it to SaveWithErrorHandling, which saves it
 * with the config's freshness value, updates the in-memory config and rebinds the grid. A hash
 * taken when the editor opens is compared with the current one to detect unsaved edits.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Components.VmrPools;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("vmrpools")]
[Layout(typeof(DorviLia.ConfigV2.Components.Layout.MainLayout))]
public partial class VmrPoolsPage : ComponentBase
{
    [Inject] private IConfigV2RepoService configRepo { get; set; } = default!;

    private TelerikGrid<VmrPoolViewModel>? _vmrPoolsGrid;
    private GridEditor? _gridEditor { get; set; }
    private VmrPoolForm? _vmrPoolForm;
    private VeldelorMessageBox? _messageBox;
    private VmrPoolViewModel _selectedVmrPool = CreatePool();
    private FullConfig? _config;
    private List<MCU> _mcus = [];
    private bool _loading = false;
    private bool _addingNew = false;
    private string _title = "VMR Pool";

    // Track unsaved changes for the GridEditor close warning.
    private int _initialVmrPoolHash;
    /// <summary>
    /// True once the selected pool's hash differs from the snapshot taken when the editor opened or
    /// after the last successful save.
    /// </summary>
    private bool _hasUnsavedChanges => _initialVmrPoolHash != _selectedVmrPool.GetHashCode();

    /// <summary>
    /// Each new pool gets a fresh GUID, so SaveSelectedVmrPool finds no matching Id and appends it
    /// rather than replacing an existing entry.
    /// </summary>
    private static VmrPoolViewModel CreatePool() => new()
    {
        Id = Guid.NewGuid().ToString(),
        Name = string.Empty,
        Description = string.Empty,
        MCUid = string.Empty,
        DefaultDialOutLocation = string.Empty,
        Type = VmrPoolType.Range,
        OneTimeVmr = new OneTimeVmrInfo(),
    };

    protected override async Task OnInitializedAsync()
    {
        _loading = true;
        try
        {
            _config = await configRepo.GetSavedConfig();
            _mcus = await configRepo.GetVmrProvisioningConnections();
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError($"Failed to load the config. {ex.Message}");
        }
        _loading = false;
        await base.OnInitializedAsync();
    }

    private async Task OnFormFieldChanged()
    {
        // InvokeAsync runs StateHasChanged on the renderer's context, so the page re-renders after
        // a form field change.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reports failed validation or a failed save through args.Cancel.
    /// </summary>
    private async Task OnSaveHandler(System.ComponentModel.CancelEventArgs args)
    {
        if (_config is null || _vmrPoolForm is null || !_vmrPoolForm.ValidateForm())
        {
            args.Cancel = true;
            return;
        }

        // Works on a deep clone, so a failed save leaves _config.VmrPools as it was.
        var pools = _config.VmrPools.DeepClone();
        SaveSelectedVmrPool(pools);

        args.Cancel = !await SaveWithErrorHandling(pools);
        if (!args.Cancel)
        {
            // Re-snapshots the hash so the just-saved state no longer counts as an unsaved change.
            _initialVmrPoolHash = _selectedVmrPool.GetHashCode();
        }
    }

    /// <summary>
    /// Replaces the pool with the same Id or appends it. Only one pool may be Default: if pool B is
    /// saved with Default set while A was default, A is cleared and B's clone goes in with Default
    /// still true.
    /// </summary>
    private void SaveSelectedVmrPool(List<VmrPoolViewModel> pools)
    {
        var existingIndex = pools.FindIndex(p => p.Id == _selectedVmrPool.Id);

        // Cloning keeps later form edits out of the list being saved.
        var poolForSave = _selectedVmrPool.DeepClone();

        if (poolForSave.Default)
        {
            foreach (var p in pools)
            {
                p.Default = false;
            }
        }

        if (existingIndex >= 0)
        {
            pools[existingIndex] = poolForSave;
        }
        else
        {
            pools.Add(poolForSave);
        }
    }

    private async Task<bool> SaveWithErrorHandling(List<VmrPoolViewModel> pools)
    {
        if (_config is null)
        {
            return false;
        }

        try
        {
            var normalizedPools = VmrPoolHelper.PrepareForSave(pools);
            // preSaveConfig refers to the same object as _config, so the freshness assignment
            // below updates _config itself.
            var preSaveConfig = _config;

            // The current DataFreshness goes with the save, and the returned value is stored for
            // the next save.
            var newFreshness = await configRepo.SaveAndDeploy(normalizedPools, _config.DataFreshness);
            preSaveConfig.DataFreshness = newFreshness;
            _config.VmrPools = normalizedPools;

            // Systems pointing at pools that no longer exist: clear the reference.
            foreach (var v in _config.VideoSystems.Where(v =>
                         !normalizedPools.Any(p => p.Id == v.VmrPoolId)))
            {
                v.VmrPoolId = string.Empty;
            }

            // Rebinding makes the grid show the updated _config.VmrPools.
            _vmrPoolsGrid?.Rebind();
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
        // When the save call throws, the error is shown and _config keeps its previous pools and
        // freshness value.
        return false;
    }

    private async Task OnNewVmrPool(GridCommandEventArgs args)
    {
        // Intercept the built-in Add so no empty inline row is created.
        args.IsCancelled = true;
        // Starts from a blank pool and snapshots its hash, so merely opening the editor counts as
        // no change.
        _selectedVmrPool = CreatePool();
        _addingNew = true;
        _initialVmrPoolHash = _selectedVmrPool.GetHashCode();
        if (_gridEditor is not null)
        {
            await _gridEditor.OpenEditor();
        }
    }

    private async Task OnEditVmrPool(VmrPoolViewModel pool)
    {
        // Edits a clone so that closing the editor without saving leaves the grid row untouched.
        _selectedVmrPool = pool.DeepClone();
        // Ensure nested objects exist for binding in the form
        _selectedVmrPool.OneTimeVmr ??= new OneTimeVmrInfo();
        _selectedVmrPool.PreProvisionedVmrs ??= new List<PreProvisionedVmr>();
        _addingNew = false;
        _initialVmrPoolHash = _selectedVmrPool.GetHashCode();
        if (_gridEditor is not null)
        {
            await _gridEditor.OpenEditor();
        }
    }

    private async Task EditVmrPool(VmrPoolViewModel pool)
    {
        _title = "VMR Pool";
        await OnEditVmrPool(pool);
    }

    private async Task OnDeleteVmrPool(GridCommandEventArgs args)
    {
        args.IsCancelled = true;
        if (_config is null) return;

        // Removes the pool whose Id matches the first grid item and saves the remaining list.
        var pools = _config.VmrPools.Where(p => p.Id != ((VmrPoolViewModel)args.Items.First()).Id).ToList();

        await SaveWithErrorHandling(pools);
    }

    /// <summary>
    /// direction is added to the pool's index and the two entries are swapped. For example, index 2
    /// with direction -1 swaps positions 2 and 1. An unknown pool or a move past either end returns
    /// without saving.
    /// </summary>
    private async Task ChangePriority(VmrPoolViewModel pool, int direction)
    {
        if (_config is null) return;

        var pools = _config.VmrPools.DeepClone();
        var index = pools.FindIndex(p => p.Id == pool.Id);
        var newIndex = index + direction;
        if (index < 0 || newIndex < 0 || newIndex >= pools.Count) return;

        (pools[index], pools[newIndex]) = (pools[newIndex], pools[index]);
        await SaveWithErrorHandling(pools);
    }
}
