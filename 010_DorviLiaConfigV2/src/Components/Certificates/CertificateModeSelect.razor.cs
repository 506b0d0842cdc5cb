/*
 * Passes the Auto/manual certificate choice made in the component's markup up to the parent
 * through OnChange, awaiting the parent's handler.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace DorviLia.ConfigV2.Components.Certificates;

[Authorize(Policy = "ConfigAccess")]
public partial class CertificateModeSelect : ComponentBase
{
    [Parameter]
    public EventCallback<bool> OnChange { get; set; }

    /// <summary>
    /// Defaults to true when the parent leaves it unset.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public bool Auto { get; set; } = true;

    private async Task HandleValueChanged(bool value)
    {
        await OnChange.InvokeAsync(value);
    }
}
