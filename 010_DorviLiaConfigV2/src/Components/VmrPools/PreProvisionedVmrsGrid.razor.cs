/*
 * Lets a user add, edit and delete pre-provisioned VMRs in a Telerik grid, changing the parent's
 * Vmrs list in place. Opening an edit records the row's index so the update can replace that slot.
 * Create and update first validate data annotations and cancel the grid command with message-box
 * feedback on failure. HasPendingChanges is set when an add or edit opens and cleared on save or
 * cancel. Each save or delete rebinds the grid and notifies the parent.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.BlazorComponentLibrary.Components;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.VmrPools;

[Authorize(Policy = "ConfigAccess")]
public partial class PreProvisionedVmrsGrid : ComponentBase
{
  [Parameter]
  [EditorRequired]
  public List<PreProvisionedVmr> Vmrs { get; set; } = [];

  [Parameter]
  public EventCallback OnFormFieldChanged { get; set; }

  private TelerikGrid<PreProvisionedVmr>? _vmrsGrid;
  private VeldelorMessageBox? _messageBox;
  /// <summary>
  /// -1 marks no existing row; OnUpdateVmr cancels whenever the index falls outside 0..Count-1.
  /// </summary>
  private int _editingIndex = -1;

  public bool HasPendingChanges { get; private set; }

  private void OnAddVmr(GridCommandEventArgs args)
  {
    _editingIndex = -1;
    HasPendingChanges = true;
  }

  private void OnEditVmr(GridCommandEventArgs args)
  {
    // IndexOf returns -1 when the row instance is not in the list, which later makes the update
    // cancel.
    _editingIndex = Vmrs.IndexOf((PreProvisionedVmr)args.Items.First());
    HasPendingChanges = true;
  }

  private bool ValidateVmr(GridCommandEventArgs args)
  {
    List<ValidationResult> validationResults = [];
    PreProvisionedVmr item = (PreProvisionedVmr)args.Items.First();
    ValidationContext validationContext = new(item);
    if (Validator.TryValidateObject(item, validationContext, validationResults, validateAllProperties: true))
    {
      return true;
    }

    // Cancelling stops the grid from completing the command, so the list is left unchanged.
    args.IsCancelled = true;
    _messageBox?.ShowValidationFeedback(validationResults);
    return false;
  }

  private async Task OnCreateVmr(GridCommandEventArgs args)
  {
    if (!ValidateVmr(args))
    {
      return;
    }

    Vmrs.Add((PreProvisionedVmr)args.Items.First());
    await OnVmrSaved();
  }

  private async Task OnUpdateVmr(GridCommandEventArgs args)
  {
    if (!ValidateVmr(args))
    {
      return;
    }

    if (_editingIndex < 0 || _editingIndex >= Vmrs.Count)
    {
      args.IsCancelled = true;
      return;
    }

    Vmrs[_editingIndex] = (PreProvisionedVmr)args.Items.First();
    await OnVmrSaved();
  }

  private async Task OnDeleteVmr(GridCommandEventArgs args)
  {
    Vmrs.Remove((PreProvisionedVmr)args.Items.First());
    _vmrsGrid?.Rebind();
    await OnFormFieldChanged.InvokeAsync();
  }

  private void OnCancelVmr(GridCommandEventArgs args)
  {
    HasPendingChanges = false;
  }

  private async Task OnVmrSaved()
  {
    HasPendingChanges = false;
    _vmrsGrid?.Rebind();
    await OnFormFieldChanged.InvokeAsync();
  }
}
