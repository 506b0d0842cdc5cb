/*
 * Hosted service that, when EnableOBTPWarning is set in the configuration, polls the status store
 * every 10 seconds for ObtpSuccess endpoint health records from the last seven days. Each
 * successful fetch replaces the list that HealthStatusService holds under its
 * EndpointsStatusDataString key, so readers of that shared dictionary see the newest list. A timer
 * drives the polling; StopAsync disposes the timer to end it.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.NotificationsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    public class HealthStatusServiceRefresher : Microsoft.Extensions.Hosting.IHostedService
    {
        private readonly ILogger<HealthStatusServiceRefresher> _logger;
        private readonly IMiniProfiler _miniProfiler;

        /// <summary>
        /// Not assigned in this class; the refresher reads data through StatusDataManager.
        /// </summary>
        public CoreMeetingsBridgeClient CoreDBMeetingsBridgeClient;
        private Config _config;
        Timer? RefreshHealthStatusTimer;
        /// <summary>
        /// Both the polling period and the first delay are fixed here; the timer fires at once on
        /// start, then every 10 seconds.
        /// </summary>
        readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);
        StatusDataManager StatusDataManager;
        HealthStatusService HealthStatusService;
        public HealthStatusServiceRefresher(
            Config configuration,
            HealthStatusService healthStatusService,
            StatusDataManager statusDataManager,
            IMiniProfiler miniProfiler,
            ILogger<HealthStatusServiceRefresher> logger
            )
        {
            _config = configuration;
            HealthStatusService = healthStatusService;
            StatusDataManager = statusDataManager;
            _miniProfiler = miniProfiler;
            _logger = logger;
        }

        /// <summary>
        /// This method retrieves all the health status data records from the database. As the database is expected to grow in the future this should be changed to a more optimized scheme
        /// </summary>
        /// <returns></returns>
        private async Task RefreshEndPointsHealthStatusData()
        {
            
            // The profiler session is started before the fetch and stopped only after a non-null
            // result has been stored.
            _miniProfiler.Start($"CONTROL - {nameof(HealthStatusServiceRefresher)}");
            List<StatusData>? result = new List<StatusData>() { };
            using (_miniProfiler.Step($"{nameof(HealthStatusServiceRefresher)}"))
            {
                result = await GetEndPointsHealthStatusData();
            }
            // A null result keeps the previously stored list in place rather than clearing it.
            if (result == null) return;

            // The whole list is swapped by the indexer, not edited in place.
            HealthStatusService.EndpointsStatusData[HealthStatusService.EndpointsStatusDataString] = result;

            _miniProfiler.Stop();
        }
        private async Task RefreshLoop()
        {
                    await RefreshEndPointsHealthStatusData();
        }
        public Task StartAsync(CancellationToken CancellationToken)
        {
            // When the flag is not true the timer is never created, so no health data is loaded
            // and StopAsync has nothing to dispose.
            if (_config.EnableOBTPWarning == true)
            {


                // runTask is captured by the timer callback and tracks the refresh currently in
                // flight.
                Task? runTask = null;
                _config = null;
                RefreshHealthStatusTimer = new Timer(
                (state) =>
                {
                    // Overlap guard: a tick starts a new refresh only if none has run yet or the
                    // last one has completed, so a slow fetch skips ticks instead of stacking
                    // them.
                    if (runTask == null || (runTask != null && runTask.IsCompleted)) runTask = RefreshLoop();
                }
                , null
                , TimeSpan.Zero
                , RefreshInterval
                );

                return Task.CompletedTask;

            }
            else
            {
                return Task.CompletedTask;
            }
        }
        public Task<List<StatusData>?> GetEndPointsHealthStatusData()
        {
            try
            {
                // The window is the last seven days from the current UTC time, for records under
                // the ObtpSuccess key.
                return StatusDataManager.GetLatestStatusDataAsync(EndpointHealthCheckKeys.ObtpSuccess, DateTime.UtcNow - TimeSpan.FromDays(7));
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not fetch Health status data, {ex}");
                return null;
            }
        }
        public Task StopAsync(CancellationToken CancellationToken)
        {
            RefreshHealthStatusTimer?.Dispose();
            return Task.CompletedTask;
        }


    }
}
