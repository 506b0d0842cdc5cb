/*
 * Code-behind for an expandable card that shows one EWS connection together with the full
 * configuration it belongs to, and only users who meet the ConfigAccess policy can open it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor.Components;
using DorviLia.Config.Library.Models.V2;
using System.ComponentModel.DataAnnotations;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.ConfigV2.Components.Ews
{
  [Authorize(Policy = "ConfigAccess")]
  public partial class EwsExpandableCard : ComponentBase
  {
    [Parameter, EditorRequired]
    public EwsConnection EwsConnection { get; set; } = null!;

    [Parameter, EditorRequired]
    public FullConfig Config { get; set; } = null!;

    /// <summary>
    /// Defaults to true, so the card can be edited unless the parent passes false.
    /// </summary>
    [Parameter]
    public bool Editable { get; set; } = true;
  }
}
