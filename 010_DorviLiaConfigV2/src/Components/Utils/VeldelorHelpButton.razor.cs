/*
 * Builds the support-page link for a help button from the Page and Section parameters each time
 * they are set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Utils;
[Authorize(Policy = "ConfigAccess")]
public partial class VeldelorHelpButton : ComponentBase
{
    private string IconSize => "md";
    [Parameter] public string Page {get;set; } = "";
    [Parameter] public string Section {get;set; } = "";
    private readonly string _baseUrl = "https://url.docs-portal.example";
    private readonly string _prefix = "suitedoc";
    private string _supportPageLink = string.Empty;

    protected override void OnParametersSet()
    {
        // Blank Page yields "#"; Page "users" with Section "add" yields the base URL plus
        // "/suitedoc-users-add".
        _supportPageLink = string.IsNullOrWhiteSpace(Page) ? "#" : string.IsNullOrWhiteSpace(Section) ? $"{_baseUrl}/{_prefix}-{Page}" : $"{_baseUrl}/{_prefix}-{Page}-{Section}";
    }
}
