/*
 * Contract for sending call monitor data as a heartbeat.
 */
using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;

public interface ICallHeartbeatPublisher
{
    Task Send(CallMonitorDataClass callInfo);
}
