/*
 * Shows a join-by-id status tile that refreshes itself from the dashboard cache on a timer. The
 * timer fires once at initialization and then every 30 seconds. Each tick loads sync iteration
 * metrics, calendar sync statuses and join-by-id errors, derives the critical errors and a
 * success-rate text, and then re-renders the component. The tile switches to an error style
 * whenever errors or sync statuses are present. Going to the dashboard navigates to the system
 * status page, and disposal stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Library.Log.ModernLog;
using Toolbelt.Blazor.ViewTransition;
using Telerik.Blazor.Components;
using DorviLia.ConfigV2.Helpers.Navigation;

namespace DorviLia.ConfigV2.Components.JoinById
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class JoinByIdStatusTile : ComponentBase, IDisposable
    {
        [Inject]
        private ErrorSeverityClassifier ErrorSeverityClassifier { get; set; } = null!;
        [Inject]
        private IViewTransition ViewTransition { get; set; } = null!;
        [Inject]
        private DashboardDataCache DashboardDataCache { get; set; } = null!;

        [Inject]
        private ILogger<JoinByIdStatusTile> Logger { get; set; } = null!;

        [Inject]
        private IGraphConnectionTestHelper GraphConnectionTestHelper { get; set; } = null!;

        [Inject]
        private NavigationManager NavManager { get; set; } = null!;

        private bool _hasErrors
        {
            get
            {
                // Any join-by-id error, and any calendar sync status entry, puts the tile in the
                // error style; both lists start empty, so the tile starts in the success style.
                return _joinByIdErrors.Count > 0 || _calendarSyncStatuses.Count > 0;
            }
        }
        private string _class
        {
            get
            {
                if (_hasErrors)
                {
                    return "error-tile";   
                }
                return "success-tile";
            }

        }


        private string? _calendarSyncSuccessRate;
        private List<CalendarSyncIterationMetricsViewModel> _calendarSyncIterationMetrics = new();
        private List<CalendarSyncStatus> _calendarSyncStatuses = new();

        private List<JoinByIdError> _joinByIdErrors = new ();
        private List<string> _criticalErrors = [];

        private TimeSpan _updateInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Created in OnInitialized and disposed in Dispose.
        /// </summary>
        private Timer? _updateDataTimer;

        /// <summary>
        /// Set for the whole of LoadData, so a timer tick that arrives during a load is skipped.
        /// </summary>
        private bool _loadingData = false;

        protected override void OnInitialized()
        {
            // The timer callback runs off the render thread, which is why UpdateData re-renders
            // through InvokeAsync.
            _updateDataTimer = new Timer(async (_) => await UpdateData(), null, TimeSpan.Zero, _updateInterval);
        }

        private async Task UpdateData()
        {
            if (_loadingData)
                return;

            await LoadData();
            // Re-renders even if LoadData failed, showing whatever values were loaded before the
            // failure.
            await InvokeAsync(StateHasChanged);
        }

        private async Task LoadData()
        {
            try
            {
                _loadingData = true;
                _calendarSyncIterationMetrics = await DashboardDataCache.GetJoinByIdCalendarSyncIterationMetrics();
                _calendarSyncStatuses = await DashboardDataCache.GetCalendarSyncStatuses();

                _joinByIdErrors = await DashboardDataCache.GetJoinByIdErrors();
                // Critical errors are derived from the freshly loaded error list, so this step
                // must follow the errors fetch.
                _criticalErrors = ErrorSeverityClassifier.GetCriticalErrors(_joinByIdErrors);

                CalculateSuccessRate();
            }
            catch (Exception ex)
            {
                // Failures are logged, and the tile keeps its previous values for the fields not
                // yet reloaded.
                Logger.JalviviaError(ex, $"Failed to load systemstatus metrics. {ex.Message}");
            }
            finally
            {
                _loadingData = false;
            }
        }

        private void CalculateSuccessRate()
        {
            var successRate = DashboardDataHelper.CalculateSuccessRate(_calendarSyncIterationMetrics);
            // A NaN rate becomes an empty string; otherwise at most two decimals are kept, so
            // 97.456 shows as "97.46 %" and 100 shows as "100 %".
            _calendarSyncSuccessRate = double.IsNaN(successRate) ? "" : $"{successRate:0.##} %";
        }

        private async Task GoToDashboard()
        {
            // The view transition begins before navigation so the page change can use it.
            await ViewTransition.BeginAsync();
            // The query asks the status page for a closeable view opened on the tab named jbid.
            NavManager.NavigateTo($"{NavItems.SystemStatus.Url}?closeable=true&tab=jbid");
        }

        public void Dispose()
        {
            // Stops further timer ticks, though a callback that is already running can still
            // finish.
            _updateDataTimer?.Dispose();
        }
    }
}
