/*
 * Raises an event for each received call heartbeat and caches it by gateway call activity ID, so
 * activity checks and latest-heartbeat lookups both read that cache.
 */
using Microsoft.Extensions.Caching.Memory;
using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.ConnectWebSites.Services
{
    public class CallStateNotifier : ICallStateNotifier
    {
        private readonly IMemoryCache _memoryCache;


        public CallStateNotifier(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public event Action<CallMonitorDataClass>? OnMessageReceived;

        public void HandleNewCallHeartbeat(CallMonitorDataClass callHeartbeatWithInfo)
        {
            OnMessageReceived?.Invoke(callHeartbeatWithInfo);

            // Sliding expiry: each heartbeat resets the three-minute window, so a call stays
            // active until three minutes pass with no heartbeat.
            _memoryCache.Set(callHeartbeatWithInfo.GatewayCallActivityID, callHeartbeatWithInfo,
                new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(3) });
        }


        public bool IsCallActive(string gatewayCallActivityId)
        {
            var foundInCache = _memoryCache.TryGetValue(gatewayCallActivityId, out _);

            return foundInCache;
        }

        public CallMonitorDataClass GetLatestHeartbeat(string gatewayCallActivityId)
        {
            _memoryCache.TryGetValue(gatewayCallActivityId, out object? latestHeartbeat);

            // Null when the ID has no cached entry.
            return latestHeartbeat as CallMonitorDataClass;
        }
    }
}
