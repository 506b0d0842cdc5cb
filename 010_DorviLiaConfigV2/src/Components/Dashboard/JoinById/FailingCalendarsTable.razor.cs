/*
 * Renders a sortable, unpaged grid of calendars whose sync is failing, or nothing at all when Data
 * is empty. Each row shows the calendar, its consecutive failure count, its last failure and last
 * success in Humanizer's readable form, and its last error message. A copy button on each row
 * sends that message to the browser through the JS function copyTextToClipboard.
 */
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Dashboard.JoinById;

[Authorize(Policy = "ConfigAccess")]
public class FailingCalendarsTable : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // An empty list renders no grid at all, not even column headers.
        if (Data.Any())
        {
            // The integers are render-tree sequence numbers, and Blazor diffs renders by them, so
            // each call site needs its own fixed value.
            __builder.OpenComponent<TelerikGrid<CalendarSyncStatus>>(0);
            __builder.AddComponentParameter(1, "Data", Data);
            __builder.AddComponentParameter(2, "Pageable", false);
            __builder.AddComponentParameter(3, "Sortable", true);
            __builder.AddComponentParameter(4, "RowHeight", 40m);
            __builder.AddAttribute(5, "GridColumns", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<GridColumn>(6);
                // Field names the CalendarSyncStatus property that the column binds to and sorts
                // by, so a misspelt or renamed property is not caught at compile time.
                __builder2.AddComponentParameter(7, "Field", "Calendar");
                __builder2.AddComponentParameter(8, "Title", "Calendar");
                // The column widths add up to the full grid: 20 + 10 + 15 + 15 + 35 + 5 = 100%.
                __builder2.AddComponentParameter(9, "Width", "20%");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(10, "\n      ");
                __builder2.OpenComponent<GridColumn>(11);
                __builder2.AddComponentParameter(12, "Field", "ConsecutiveFailures");
                __builder2.AddComponentParameter(13, "Title", "Failures");
                __builder2.AddComponentParameter(14, "Width", "10%");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(15, "\n      ");
                __builder2.OpenComponent<GridColumn>(16);
                __builder2.AddComponentParameter(17, "Field", "LastFailure");
                __builder2.AddComponentParameter(18, "Title", "Last Failure");
                __builder2.AddComponentParameter(19, "Width", "15%");
                // The template shows the Humanize() text instead of the raw value. Field still
                // names LastFailure, so sorting uses the underlying value and not the displayed
                // text. The context arrives as object and is cast to the grid's row type.
                __builder2.AddAttribute(20, "Template", (RenderFragment<object>)((context) => (__builder3) =>
                {
                    __builder3.AddContent(21, ((CalendarSyncStatus)context).LastFailure.Humanize());
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(22, "\n      ");
                __builder2.OpenComponent<GridColumn>(23);
                __builder2.AddComponentParameter(24, "Field", "LastSuccess");
                __builder2.AddComponentParameter(25, "Title", "Last Success");
                __builder2.AddComponentParameter(26, "Width", "15%");
                __builder2.AddAttribute(27, "Template", (RenderFragment<object>)((context) => (__builder3) =>
                {
                    __builder3.AddContent(28, ((CalendarSyncStatus)context).LastSuccess.Humanize());
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(29, "\n      ");
                __builder2.OpenComponent<GridColumn>(30);
                __builder2.AddComponentParameter(31, "Field", "LastErrorMessage");
                __builder2.AddComponentParameter(32, "Title", "Last Error Message");
                __builder2.AddComponentParameter(33, "Width", "35%");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(34, "\n      ");
                __builder2.OpenComponent<GridCommandColumn>(35);
                __builder2.AddComponentParameter(36, "Width", "5%");
                __builder2.AddAttribute(37, "ChildContent", (RenderFragment<object>)((context) => (__builder3) =>
                {
                    __builder3.OpenComponent<GridCommandButton>(38);
                    // The lambda captures this row's context, so each button copies the
                    // LastErrorMessage of its own row.
                    __builder3.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => CopyToClipboard(((CalendarSyncStatus)context).LastErrorMessage)));
                    __builder3.AddComponentParameter(40, "ThemeColor", "base");
                    __builder3.AddComponentParameter(41, "FillMode", "solid");
                    __builder3.AddComponentParameter(42, "Size", "sm");
                    __builder3.AddComponentParameter(43, "Icon", (object)SvgIcon.Copy);
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }

    [Parameter]
    public required List<CalendarSyncStatus> Data { get; set; }
    [Inject]
    private IJSRuntime Js { get; set; }
    private async Task CopyToClipboard(string text)
    {
        // The string[] is taken as the whole params argument array, so the JS function receives
        // text as its single argument.
        await Js.InvokeVoidAsync("copyTextToClipboard", new[] { text });
    }

}
