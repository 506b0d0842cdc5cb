/*
 * Polls a shared dashboard cache on a background timer and holds four lists of join-by-id and
 * calendar sync data for the markup to render. The timer first fires about 100 ms after
 * initialization and then every 30 seconds. Each tick loads all four lists one after another and
 * then asks the component to re-render. A flag makes a tick return early while an earlier load is
 * still running, and disposal stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.ConfigV2.Helpers;
using Toolbelt.Blazor.ViewTransition;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor;

namespace DorviLia.ConfigV2.Components.Dashboard
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class JoinByIdDashboard : ComponentBase, IDisposable
    {
        private System.Threading.Timer? _updateDataTimer;
        private bool _loadingData;

        [Inject]
        private IViewTransition ViewTransition { get; set; }
        [Inject]
        private ILogger<JoinByIdDashboard> Logger { get; set; }
        [Inject]
        private DashboardDataCache DashboardDataCache { get; set; }

        private List<CalendarSyncIterationMetricsViewModel> _calendarSyncIterationMetrics = [];
        private List<CalendarSyncStatus> _calendarSyncStatuses = [];
        private List<MeetingJbidProcessingTimeViewModel> _meetingProcessingTimes = [];
        private List<JoinByIdError> _joinByIdErrors = [];
        private TimeSpan _updateInterval = new(0, 0, 30);

        protected override void OnInitialized()
        {
            // The callback runs on a thread-pool thread outside the renderer's context, which is
            // why UpdateData re-renders through InvokeAsync.
            _updateDataTimer = new System.Threading.Timer(async (_) =>
            {
                await UpdateData();
            },
                null, TimeSpan.FromMilliseconds(100), _updateInterval);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render, not only the first.
            await ViewTransition.EndAsync();
        }

        async Task UpdateData()
        {
            if (_loadingData) return;

            await LoadData();

            await InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            // Stops further ticks, though a callback that has already started can still finish.
            _updateDataTimer?.Dispose();
        }

        private async Task LoadData()
        {
            {
                // If a fetch throws, the lists fetched before it keep their new values and the
                // rest keep their old ones, and the error is only logged.
                try
                {
                    _loadingData = true;
                    _calendarSyncIterationMetrics = await DashboardDataCache.GetJoinByIdCalendarSyncIterationMetrics();
                    _calendarSyncStatuses = await DashboardDataCache.GetCalendarSyncStatuses();
                    _meetingProcessingTimes = await DashboardDataCache.GetMeetingProcessingTimes();
                    _joinByIdErrors = await DashboardDataCache.GetJoinByIdErrors();
                }
                catch (Exception ex)
                {
                    Logger.JalviviaError(ex, $"Failed to load systemstatus metrics. {ex.Message}");
                }
                finally
                {
                    // Cleared in finally so that a failed load does not make every later tick
                    // return early.
                    _loadingData = false;
                }
            }
        }
    }
}
