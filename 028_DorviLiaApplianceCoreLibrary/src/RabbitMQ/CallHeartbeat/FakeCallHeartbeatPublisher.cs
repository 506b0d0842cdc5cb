/*
 * Implements ICallHeartbeatPublisher by sending nothing and completing immediately.
 */
using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;

public class FakeCallHeartbeatPublisher : ICallHeartbeatPublisher
{
    public async Task Send(CallMonitorDataClass callInfo)
    {
        await Task.CompletedTask;
    }
}
