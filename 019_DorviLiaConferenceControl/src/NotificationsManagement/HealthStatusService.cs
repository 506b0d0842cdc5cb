using DorviLia.Appliance.Core.Library.StatusUpdating;

namespace DorviLia.ConferenceControl.NotificationsManagement
{
    /// <summary>
    /// Holds the latest endpoint status list under one fixed key. Start and Stop do nothing, and
    /// HealthStatusServiceRefresher replaces the list.
    /// </summary>
    public class HealthStatusService
    {
        /// <summary>
        /// A reference of the string for retriving the EndpointsStatusData
        /// </summary>
        public const string EndpointsStatusDataString = "endpointsstatusdata";

        /// <summary>
        /// A thread-safe dictionary for holding the EndpointsStatusData
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, List<StatusData>> EndpointsStatusData = new System.Collections.Concurrent.ConcurrentDictionary<string, List<StatusData>>();
       public HealthStatusService() 
        {
            // The key is seeded with an empty list, so readers find an entry before the first
            // refresh.
            EndpointsStatusData.TryAdd(EndpointsStatusDataString, new List<StatusData>());
        }
        public Task StartAsync(CancellationToken CancellationToken)
        {
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken CancellationToken)
        { 
            return Task.CompletedTask;
        }
    }
}
