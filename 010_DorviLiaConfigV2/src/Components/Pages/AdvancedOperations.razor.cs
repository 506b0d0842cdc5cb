/*
 * Holds the advanced-operations page behind a warning: accepting sets a flag, while declining or
 * closing the warning navigates to the home route.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using DorviLia.ConfigV2.Components.Advanced;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("AdvancedOperations")]
[Layout(typeof(MainLayout))]
public partial class AdvancedOperations : ComponentBase
{
    private bool _warningAccepted;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private void AcceptWarning() => _warningAccepted = true;

    private void DeclineWarning() => Navigation.NavigateTo("home");

    /// <summary>
    /// When visibility turns false, this counts as declining and navigates home. When it turns
    /// true, nothing happens.
    /// </summary>
    private void OnWarningVisibilityChanged(bool visible)
    {
        if (!visible)
            DeclineWarning();
    }
}
