/*
 * Edit form for a VMR pool that binds to a parent-owned Pool and a list of MCUs. Each field, type,
 * location or MCU change is forwarded to the parent through OnFormFieldChanged. The parent calls
 * ValidateForm before saving. ValidateForm first refuses to continue while the pre-provisioned VMR
 * grid has an unsaved row. It then runs VmrPoolHelper's prepare and validate steps and shows any
 * ValidationException message in the message box.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Authorization;
using System.ComponentModel.DataAnnotations;
using Telerik.Blazor.Components;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.ConfigV2.Components.VmrPools;

[Authorize(Policy = "ConfigAccess")]
public partial class VmrPoolForm : ComponentBase
{
  [Parameter, EditorRequired]
  public VmrPoolViewModel Pool { get; set; } = new VmrPoolViewModel();

  [Parameter, EditorRequired]
  public List<MCU> Mcus { get; set; } = new();

  [Parameter]
  public bool AddingNew { get; set; }

  [Parameter]
  public EventCallback OnFormFieldChanged { get; set; }

  /// <summary>
  /// These references may be null, so ValidateForm guards each use with ?. and treats a missing
  /// grid as having no pending changes.
  /// </summary>
  private VeldelorMessageBox? _messageBox;
  private PreProvisionedVmrsGrid? _preProvisionedVmrs;

  private sealed record PoolTypeOption(VmrPoolType Value, string Text);

  private static readonly List<PoolTypeOption> PoolTypes = new()
  {
    new(VmrPoolType.OneTimeVmr, "One Time VMR"),
    new(VmrPoolType.PreProvisionedVmr, "Pre Provisioned VMRs"),
  };

  /// <summary>
  /// Null when no MCU's Id matches Pool.MCUid, for example before any MCU is chosen.
  /// </summary>
  private MCU? SelectedMcu => Mcus.FirstOrDefault(m => m.Id == Pool.MCUid);

  /// <summary>
  /// Filling in both sub-objects lets the form bind to either pool type's fields without null
  /// checks, whichever type is selected.
  /// </summary>
  protected override void OnParametersSet()
  {
    Pool.OneTimeVmr ??= new OneTimeVmrInfo();
    Pool.PreProvisionedVmrs ??= new List<PreProvisionedVmr>();
  }

  private Task OnAnyFieldChanged(FormUpdateEventArgs args) =>
    OnFormFieldChanged.InvokeAsync();

  private Task OnLocationChanged(object value) =>
    OnFormFieldChanged.InvokeAsync();

  private async Task OnMcuChanged(string id)
  {
    Pool.MCUid = id;
    // Clearing the dial-out location on an MCU change means a value picked under the previous MCU
    // is not carried over.
    Pool.DefaultDialOutLocation = string.Empty;
    await OnFormFieldChanged.InvokeAsync();
  }

  private async Task OnTypeChanged(VmrPoolType type)
  {
    Pool.Type = type;
    await OnFormFieldChanged.InvokeAsync();
  }

  /// <summary>Returns false if validation fails.</summary>
  public bool ValidateForm()
  {
    // The pending-row check applies only to pre-provisioned pools. One-time pools skip straight to
    // validation.
    if (Pool.Type == VmrPoolType.PreProvisionedVmr &&
        (_preProvisionedVmrs?.HasPendingChanges ?? false))
    {
      _messageBox?.ShowError("Save or cancel the VMR row before saving the pool.");
      return false;
    }

    // The helper works on a list, so the pool is wrapped in one and only the first prepared item
    // is validated against Mcus. Only ValidationException is caught, and any other exception
    // reaches the caller.
    var validationResults = new List<VmrPoolViewModel> { Pool };
    try
    {
      var prepared = VmrPoolHelper.PrepareForSave(validationResults);
      VmrPoolHelper.ValidatePool(prepared[0], Mcus);
      return true;
    }
    catch (ValidationException ex)
    {
      _messageBox?.ShowError(ex.Message);
      return false;
    }
  }
}
