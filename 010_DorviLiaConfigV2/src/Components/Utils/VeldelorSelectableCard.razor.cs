/*
 * Card that toggles a bound boolean on click, styling itself by Value and reporting changes
 * through ValueChanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Utils;
[Authorize(Policy = "ConfigAccess")]
public partial class VeldelorSelectableCard : ComponentBase
{
    [Parameter]
    public RenderFragment? Body { get; set; }
    [Parameter]
    public bool Value { get; set; }
    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }
    [Parameter]
    public string TestId { get; set; } = string.Empty;

    private string GetActiveClasses()
    {
        // Selected cards get the primary style plus the active marker class; unselected ones get
        // the secondary style.
        if(Value)
            return "veldelor-card veldelor-card--primary show-hand veldelor-selectable-card-active";
        else
            return "veldelor-card veldelor-card--secondary show-hand";
    }

    private void Toggle()
    {
        // The local value flips first so the styling updates along with the notification.
        Value = !Value;
        OnValueChanged(Value);
    }
    private void OnValueChanged(bool value){
        ValueChanged.InvokeAsync(value);
    }
}
