using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using DorviLia.ConfigV2.Helpers.Navigation;
using Telerik.SvgIcons;

#pragma warning disable CS8618

namespace DorviLia.ConfigV2.Components.Advanced;

[Authorize(Policy = "ConfigAccess")]
public partial class AdvancedConfigComponent : ComponentBase
{
    /// <summary>
    /// When set, the card header, description, icon, and link target are sourced from this page item.
    /// </summary>
    [Parameter] public PageItem PageItem { get; set; }

    /// <summary>
    /// Card header title. Falls back to PageItem.Title when omitted.
    /// </summary>
    [Parameter] public string Header { get; set; } = string.Empty;

    /// <summary>
    /// Card description text. Falls back to PageItem.LongDescription, PageItem.ShortDescription or PageItem.PageHeader when omitted.
    /// </summary>
    [Parameter] public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Link url used on the "Open page" button (relative or absolute). Falls back to PageItem.Url when omitted.
    /// </summary>
    [Parameter] public string LinkUrl { get; set; } = string.Empty;

    /// <summary>
    /// Link text used on the "Open page" button. Falls back to "Open {header}" when omitted.
    /// </summary>
    [Parameter] public string LinkText { get; set; } = string.Empty;

    /// <summary>
    /// The icon used for the header. Falls back to PageItem.Icon when omitted.
    /// </summary>
    [Parameter] public ISvgIcon Icon { get; set; }    
    
    /// <summary>
    /// Whether the card starts expanded.
    /// </summary>
    [Parameter] public bool DefaultExpanded { get; set; } = true;
    
    /// <summary>
    /// A blank or whitespace Header counts as omitted. With no PageItem, the title is empty.
    /// </summary>
    private string ResolvedHeader => string.IsNullOrWhiteSpace(Header) ? PageItem?.Title ?? string.Empty : Header;
    /// <summary>
    /// The question-circle icon is used when neither Icon nor PageItem.Icon is set, so the header
    /// always has an icon.
    /// </summary>
    private ISvgIcon ResolvedIcon => Icon ?? PageItem?.Icon ?? SvgIcon.QuestionCircle;
    /// <summary>
    /// Precedence is Description, then LongDescription, then ShortDescription, then PageHeader. The
    /// PageHeader is trimmed and leading dashes are removed, e.g. " -- Logging " becomes "Logging".
    /// </summary>
    private string ResolvedDescription => string.IsNullOrWhiteSpace(Description)
        ? string.IsNullOrWhiteSpace(PageItem?.LongDescription)
            ? string.IsNullOrWhiteSpace(PageItem?.ShortDescription)
                ? (PageItem?.PageHeader ?? string.Empty).Trim().TrimStart('-').Trim()
                : PageItem.ShortDescription
            : PageItem.LongDescription
        : Description;
    /// <summary>
    /// An empty result hides the link button entirely.
    /// </summary>
    private string ResolvedLinkUrl => string.IsNullOrWhiteSpace(LinkUrl) ? PageItem?.Url ?? string.Empty : LinkUrl;
    /// <summary>
    /// This is built from the resolved header, e.g. "Logging" gives "Open Logging".
    /// </summary>
    private string ResolvedLinkText => string.IsNullOrWhiteSpace(LinkText)
        ? $"Open {ResolvedHeader}"
        : LinkText;
}
