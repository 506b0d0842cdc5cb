/*
 * Edits a parent-supplied OneTimeVmrInfo in place and forwards each Telerik form field update to
 * the parent's OnFormFieldChanged callback.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Config.Models;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VmrPools;

[Authorize(Policy = "ConfigAccess")]
public partial class OneTimeVmrForm : ComponentBase
{
  [Parameter]
  public EventCallback OnFormFieldChanged { get; set; }

  [Parameter]
  [EditorRequired]
  public OneTimeVmrInfo Info { get; set; } = new();

  /// <summary>
  /// Discards the event arguments, so the parent only learns that something changed.
  /// </summary>
  private Task OnAnyFieldChanged(FormUpdateEventArgs args) =>
    OnFormFieldChanged.InvokeAsync();
}
