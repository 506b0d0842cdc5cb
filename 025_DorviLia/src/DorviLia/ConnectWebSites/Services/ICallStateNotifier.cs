/*
 * Declares accepting call heartbeats, an event carrying CallMonitorDataClass messages, and
 * per-call activity and latest-heartbeat lookups.
 */
using DorviLia.Appliance.Core.Library.Models;
using System;

namespace DorviLia.ConnectWebSites.Services
{
    public interface ICallStateNotifier
    {
        event Action<CallMonitorDataClass>? OnMessageReceived;

        void HandleNewCallHeartbeat(CallMonitorDataClass callHeartbeatWithInfo);

        bool IsCallActive(string gatewayCallActivityId);

        /// <summary>
        /// May return null, as its nullable type allows.
        /// </summary>
        CallMonitorDataClass? GetLatestHeartbeat(string gatewayCallActivityId);
    }
}
