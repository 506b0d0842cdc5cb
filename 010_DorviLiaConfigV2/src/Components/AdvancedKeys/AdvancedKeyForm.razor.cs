using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library.Config.Models;
using Telerik.Blazor.Components;

#pragma warning disable CS8618

namespace DorviLia.ConfigV2.Components.AdvancedKeys;

[Authorize(Policy = "ConfigAccess")]
public partial class AdvancedKeyForm : ComponentBase
{
    /// <summary>
    /// The configuration data for the advanced key.
    /// </summary>
    [Parameter, EditorRequired] public AdvancedconfigItem AdvancedKeyData { get; set; } = new();

    /// <summary>
    /// Invoked after any property has changed.
    /// </summary>
    [Parameter] public EventCallback OnFormFieldChanged { get; set; }
    
    /// <summary>
    /// An error message to be displayed if any validation problems are encountered.
    /// </summary>
    [Parameter] public string ValidationError { get; set; }
    
    /// <summary>
    /// This fires on each field update from the TelerikForm. The parent gets no arguments and reads
    /// AdvancedKeyData, which the text boxes have already updated.
    /// </summary>
    private async Task OnAnyFieldChanged(FormUpdateEventArgs args) => await OnFormFieldChanged.InvokeAsync();
}
