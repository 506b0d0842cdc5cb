/*
 * Renders a home-page tile for Click to JOIN that shows either critical error messages or three
 * sync metrics, with Status and Configure buttons below. A timer started at initialisation loads
 * data from the dashboard cache straight away and then every 30 seconds. UpdateData skips a tick
 * while a load is still running. LoadData fills the shared lists and the derived success-rate
 * text. The render is then requested through InvokeAsync because timer callbacks run outside the
 * renderer's context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using System.Threading;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;
using Toolbelt.Blazor.ViewTransition;

namespace DorviLia.ConfigV2.Components.ClickToJoin;

[Authorize(Policy = "ConfigAccess")]
public class ClickToJoinStatusTile : ComponentBase
{
    [Inject] private ErrorSeverityClassifier ErrorSeverityClassifier { get; set; }
    [Inject] private IViewTransition ViewTransition { get; set; }
    [Inject] private DashboardDataCache DashboardDataCache { get; set; }
    [Inject] private ILogger<ClickToJoinStatusTile> Logger { get; set; }
    [Inject] private NavigationManager NavManager { get; set; }
    
    private string _calendarSyncSuccessRate;
    private List<CalendarSyncIterationMetricsViewModel> _calendarSyncIterationMetrics = [];
    private List<CalendarSyncStatus> _calendarSyncStatuses = [];
    private List<DeviceErrorViewModel> _deviceErrors = [];
    private List<string> _criticalErrors = [];
    private System.Threading.Timer _updateDataTimer;
    private TimeSpan _updateInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Set and cleared by LoadData, so UpdateData can drop a timer tick that arrives while the
    /// previous load is still in flight.
    /// </summary>
    private bool _loadingData;

    /// <summary>
    /// The tile colour follows all device errors, not just the critical ones, so one error of any
    /// severity makes it an error tile.
    /// </summary>
    private bool _hasErrors => _deviceErrors.Count > 0;
    private string _class => !_hasErrors ? "success-tile" : "error-tile";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-flex-layout k-flex-auto k-flex-col home-status-tile " + _class);
        builder.AddAttribute(2, "style", "view-transition-name: ctj-box; width: 100%; height: 100%;");
        // Critical errors replace the metrics block entirely; the action buttons below are
        // rendered in both cases.
        if (_criticalErrors.Any())
        {
            foreach (var error in _criticalErrors)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "style", "font-size: 1.5em; color: var(--kendo-color-error)");
                builder.OpenElement(5, "b");
                builder.AddContent(6, error);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "home-status-metrics");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "home-status-row");
            builder.AddMarkupContent(11, "<span>Calendars</span>\n        ");
            builder.OpenElement(12, "strong");
            // Takes the total from the most recent iteration; with no metrics yet, the
            // null-conditional yields null and the value shows empty.
            builder.AddContent(13, _calendarSyncIterationMetrics.LastOrDefault()?.TotalCalendars);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n      ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "home-status-row");
            builder.AddMarkupContent(17, "<span>Sync Success</span>\n        ");
            builder.OpenElement(18, "strong");
            builder.AddContent(19, _calendarSyncSuccessRate);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n      ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "home-status-row");
            builder.AddMarkupContent(23, "<span>Errors</span>\n        ");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, _deviceErrors.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "home-status-actions-wrap");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "k-flex-layout k-flex-row k-justify-content-between k-align-items-flex-end home-status-actions");
        builder.AddAttribute(30, "style", "height: 100%");

        builder.OpenComponent<TelerikButton>(31);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToDashboard));
        builder.AddComponentParameter(33, "ThemeColor", "base");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(35, "\n        Status\n      ")));
        builder.CloseComponent();
        builder.AddMarkupContent(36, "\n      ");

        builder.OpenComponent<TelerikButton>(37);
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavManager.NavigateTo(NavItems.Devices.Url)));
        builder.AddComponentParameter(39, "ThemeColor", "primary");
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(41, "\n        Configure\n      ")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
    
    protected override void OnInitialized()
    {
        // don't allow this to run again until preceding data load has completed
        _updateDataTimer = new Timer(async _ => await UpdateData(), null, TimeSpan.Zero, _updateInterval);
    }

    private async Task UpdateData()
    {
        if (_loadingData)
        {
            return;
        }
        await LoadData();
        // Runs after LoadData even when it failed and logged, so the tile re-renders with whatever
        // data it holds; InvokeAsync puts the call on the renderer's dispatcher.
        await InvokeAsync(StateHasChanged);
    }
    
        private async Task LoadData()
    {
        try
        {
            _loadingData = true;
            // The loads run one after another; if one throws, fields set before it keep their new
            // values and later ones keep their previous values.
            _calendarSyncIterationMetrics = await DashboardDataCache.GetJoinCalendarSyncIterationMetrics();
            _calendarSyncStatuses = await DashboardDataCache.GetCalendarSyncStatuses();
            _deviceErrors = await DashboardDataCache.GetDeviceErrors();
            // Derived from the device errors fetched in this same pass.
            _criticalErrors = ErrorSeverityClassifier.GetCriticalErrors(_deviceErrors);
            CalculateSuccessRate();
        }
        catch (Exception ex)
        {
            Logger.JalviviaError(ex, $"Failed to load systemstatus metrics. {ex.Message}");
        }
        finally
        {
            // Cleared in finally so that a failed load does not block every later refresh.
            _loadingData = false;
        }
    }

    private void CalculateSuccessRate()
    {
        var rate = DashboardDataHelper.CalculateSuccessRate(_calendarSyncIterationMetrics);
        // Formats with up to two decimals, e.g. 97.5 becomes "97.5 %", 100 becomes "100 %" and
        // 33.333 becomes "33.33 %"; NaN becomes an empty string, so the row shows no value.
        _calendarSyncSuccessRate = double.IsNaN(rate) ? "" : $"{rate:0.##} %";
    }

    private async Task GoToDashboard()
    {
        // Starts the browser view transition before navigating; the tile carries the ctj-box
        // view-transition-name set in its render.
        await ViewTransition.BeginAsync();
        NavManager.NavigateTo($"{NavItems.SystemStatus.Url}?closeable=true&tab=ctj");
    }
}
