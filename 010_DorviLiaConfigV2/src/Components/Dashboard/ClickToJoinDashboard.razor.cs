/*
 * Polls the dashboard data cache and shows calendar sync iteration metrics plus device errors,
 * split into batch errors and other errors. A timer set up in OnInitialized calls UpdateData
 * shortly after start and then every 30 seconds. UpdateData skips a tick while a load is still
 * running, runs LoadData, then asks the component to re-render. Dispose stops the timer so that no
 * loads run after the component is removed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Components.Dashboard;

[Authorize(Policy = "ConfigAccess")]
public partial class ClickToJoinDashboard : ComponentBase, IDisposable
{
		[Inject] private DashboardDataCache DashboardDataCache { get; set; } = null!;
		[Inject] private Toolbelt.Blazor.ViewTransition.IViewTransition ViewTransition { get; set; } = null!;
		[Inject] private ILogger<ClickToJoinDashboard> Logger { get; set; } = null!;
		[Inject] private IDashboardMetricsRepository JoinByIdMetricsRepository { get; set; } = null!;
		
		private List<CalendarSyncIterationMetricsViewModel> _calendarSyncIterationMetrics = new List<CalendarSyncIterationMetricsViewModel>();
		private List<DeviceErrorViewModel> _deviceErrors = new List<DeviceErrorViewModel>();
		private List<DeviceErrorViewModel> _batchErrors = new List<DeviceErrorViewModel>();
		private Timer? _updateDataTimer;
		private TimeSpan _updateInterval = TimeSpan.FromSeconds(30);
		private bool _loadingData = false;

		protected override void OnInitialized()
		{
			// The first tick comes after 100 ms so data appears soon after the first render; later
			// ticks follow _updateInterval.
			_updateDataTimer = new Timer(async _ => await UpdateData(), null, TimeSpan.FromMilliseconds(100), _updateInterval);
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			await ViewTransition.EndAsync();
		}

		private async Task UpdateData()
		{
			if (_loadingData) return;
			
			await LoadData();
			// Timer callbacks run outside the renderer's context, so StateHasChanged is marshalled
			// through InvokeAsync.
			await InvokeAsync(StateHasChanged);
		}

		public void Dispose()
		{
			_updateDataTimer?.Dispose();
		}

		private async Task LoadData()
		{
			try
			{
				_loadingData = true;
				_calendarSyncIterationMetrics = await DashboardDataCache.GetJoinCalendarSyncIterationMetrics();
				var allErrors = await DashboardDataCache.GetDeviceErrors();
				// For errors named Batch, A and B, the batch list gets the Batch entry and the
				// device list gets A and B; Except also drops duplicate entries, and Take keeps at
				// most ten.
				_batchErrors = allErrors.Where(x => x.Name == "Batch").ToList();
				_deviceErrors = allErrors.Except(_batchErrors).Take(10).ToList();
			}
			catch (Exception e)
			{
				Logger.JalviviaError(e, $"Failed to load systemstatus metrics. {e.Message}");
			}
			finally
			{
				// Cleared in finally so that a failed load does not block every later tick.
				_loadingData = false;
			}
		}
}
