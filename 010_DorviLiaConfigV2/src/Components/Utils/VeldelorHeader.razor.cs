/*
 * Works out the header title and description for a page item, letting ShowTitle override the
 * item's setting.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.ConfigV2.Helpers.Navigation;
namespace DorviLia.ConfigV2.Components.Utils;

[Authorize(Policy = "ConfigAccess")]
public partial class VeldelorHeader : ComponentBase
{
    [Parameter] public PageItem? CurrentPageItem {get;set;}
    [Parameter] public bool? ShowTitle { get; set; }

    /// <summary>
    /// The parameter wins, then the item's setting; with neither, the title shows.
    /// </summary>
    private bool _showTitle => ShowTitle ?? CurrentPageItem?.ShowTitle ?? true;
    private string _titleText {
        get{
            // Blank header: the title alone; otherwise they are joined, so "Users" and "List" give
            // "Users List".
            if(_showTitle || string.IsNullOrWhiteSpace(CurrentPageItem?.PageHeader))
                return string.IsNullOrWhiteSpace(CurrentPageItem?.PageHeader) ? CurrentPageItem?.Title ?? string.Empty : (CurrentPageItem?.Title! + " " + CurrentPageItem?.PageHeader).Trim();

            // Hidden title: only the header remains, so "- List" becomes "List".
            return CurrentPageItem?.PageHeader?.Trim().TrimStart('-')!.Trim()!;
        }
    }
    private string _descriptionText {
        // Falls back from long to short description, then to the dash-stripped header.
        get => string.IsNullOrWhiteSpace(CurrentPageItem?.LongDescription) ? (string.IsNullOrWhiteSpace(CurrentPageItem?.ShortDescription) ? (CurrentPageItem?.PageHeader ?? string.Empty).Trim().TrimStart('-')!.Trim() : CurrentPageItem.ShortDescription!) : CurrentPageItem!.LongDescription!;
    }
}
