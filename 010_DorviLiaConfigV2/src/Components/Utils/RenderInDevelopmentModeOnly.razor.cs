/*
 * Code-behind for a component that receives child content and an injected app-config helper, gated
 * by the ConfigAccess policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
namespace DorviLia.ConfigV2.Components.Utils;

[Authorize(Policy = "ConfigAccess")]
public partial class RenderInDevelopmentModeOnly : ComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }
    [Inject]
    private DorviLia.ConfigV2.Helpers.AppConfigHelper AppConfigHelper { get; set; } = default!;
}
