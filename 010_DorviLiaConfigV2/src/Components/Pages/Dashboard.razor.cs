/*
 * Status page with a tab strip. The JOIN By ID tab appears only when the cascaded primary calendar
 * supports it, and the Click to JOIN and CONNECT Calls tabs are always present. The Tab query
 * value picks the active tab and is normalised in OnParametersSet before each render, so it never
 * points at a hidden tab. When the Closeable query flag is true, a close button starts a view
 * transition and then navigates home.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Components.Dashboard;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Toolbelt.Blazor.ViewTransition;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("systemstatus")]
[LayoutAttribute(typeof(Layout.MainLayout))]
public class Dashboard : ComponentBase
{
    [Inject] private ILogger<Dashboard> Logger { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IViewTransition ViewTransition { get; set; } = default!;

    /// <summary>
    /// Matched against the tab ids "jbid", "ctj" and "cdr"; OnParametersSet may overwrite it.
    /// </summary>
    [SupplyParameterFromQuery] public string? Tab { get; set; }
    [CascadingParameter] private PrimaryCalendarOption? _primaryCalendar { get; set; }

    [SupplyParameterFromQuery] public bool Closeable { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-tabstrip-shell");
        // The close button is rendered only when the page is opened with Closeable=true in the
        // query.
        if (Closeable)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dashboard-close-wrap");
            builder.OpenComponent<TelerikButton>(4);
            builder.AddComponentParameter(5, "Class", "dashboard-close-btn");
            builder.AddComponentParameter(6, "FillMode", "flat");
            builder.AddComponentParameter(7, "ThemeColor", "base");
            builder.AddComponentParameter(8, "Icon", SvgIcon.X);
            builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<TelerikTabStrip>(10);
        builder.AddComponentParameter(11, "ActiveTabId", Tab);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(tabs =>
        {
            // The same check in OnParametersSet redirects a "jbid" request when this tab is left
            // out.
            if (PrimaryCalendarOptions.SupportsJoinById(_primaryCalendar))
            {
                tabs.OpenComponent<TabStripTab>(13);
                tabs.AddComponentParameter(14, "Title", "JOIN By ID");
                tabs.AddComponentParameter(15, "Id", "jbid");
                tabs.AddAttribute(16, "ChildContent", (RenderFragment)(tab =>
                {
                    tab.OpenComponent<JoinByIdDashboard>(17);
                    tab.CloseComponent();
                }));
                tabs.CloseComponent();
            }

            tabs.OpenComponent<TabStripTab>(18);
            tabs.AddComponentParameter(19, "Title", "Click to JOIN");
            tabs.AddComponentParameter(20, "Id", "ctj");
            tabs.AddAttribute(21, "ChildContent", (RenderFragment)(tab =>
            {
                tab.OpenComponent<ClickToJoinDashboard>(22);
                tab.CloseComponent();
            }));
            tabs.CloseComponent();

            tabs.OpenComponent<TabStripTab>(23);
            tabs.AddComponentParameter(24, "Title", "CONNECT Calls");
            tabs.AddComponentParameter(25, "Id", "cdr");
            tabs.AddAttribute(26, "ChildContent", (RenderFragment)(tab =>
            {
                tab.OpenComponent<CDRDataGrid>(27);
                tab.CloseComponent();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Two rules run in order. A request for "jbid" becomes "ctj" when the calendar does not
    /// support JOIN By ID. A missing or empty Tab then defaults to "jbid" if supported, else "ctj".
    /// For example, ?tab=JBID with an unsupported calendar yields "ctj". Other values, including
    /// "cdr", pass through unchanged.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!PrimaryCalendarOptions.SupportsJoinById(_primaryCalendar) &&
            string.Equals(Tab, "jbid", StringComparison.OrdinalIgnoreCase))
        {
            Tab = "ctj";
        }

        if (string.IsNullOrEmpty(Tab))
        {
            Tab = PrimaryCalendarOptions.SupportsJoinById(_primaryCalendar) ? "jbid" : "ctj";
        }
    }

    private async Task OnClose()
    {
        // The transition is started before navigating. With replace set to false, a new history
        // entry is added, so Back returns to this page.
        await ViewTransition.BeginAsync();
        NavigationManager.NavigateTo(Helpers.Navigation.NavItems.Home.Url, replace: false);
    }
}
