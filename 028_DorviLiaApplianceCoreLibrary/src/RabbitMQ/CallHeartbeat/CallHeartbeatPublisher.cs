/*
 * Publishes call monitoring data to the fanout exchange "call_heartbeat" through the shared
 * publisher base.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;

public class CallHeartbeatPublisher : ConnectMessagePublisherBase, ICallHeartbeatPublisher
{
    public CallHeartbeatPublisher(
        IRabbitClient rabbitClient,
        ILogger<CallHeartbeatPublisher> logger)
        : base(
            rabbitClient: rabbitClient,
            logger: logger,
            name: "CallHeartbeat",
            exchangeName: "call_heartbeat",
            exchangeType: "fanout")
    {
    }
    public async Task Send(CallMonitorDataClass content) {
        // Fanout exchanges ignore the routing key, so an empty key reaches every bound queue.
        await base.SendGeneric(content, "");
    }
}
