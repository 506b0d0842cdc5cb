/*
 * Listens on the "call_heartbeat" fanout exchange. The name and type must match
 * CallHeartbeatPublisher for messages to arrive.
 */
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;

public class CallHeartbeatReceiver : ConnectMessageReceiverBase, ICallHeartbeatReceiver
{
    public CallHeartbeatReceiver(IRabbitClient rabbitClient,ILogger<CallHeartbeatReceiver> logger)  : base("call_heartbeat",
        "fanout", true, rabbitClient, logger)
    {
    }
}
