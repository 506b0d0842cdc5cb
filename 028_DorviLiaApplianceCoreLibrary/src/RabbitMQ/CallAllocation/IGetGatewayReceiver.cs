/*
 * Contract for consuming gateway requests in a zone, with a priority that defaults to zero.
 */
using RabbitMQ.Client.Events;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;

public interface IGetGatewayReceiver
{    
    Task ListenToGetGatewayRequests(
        AsyncEventHandler<BasicDeliverEventArgs> eventHandler, string zone = "DEFAULT", int priority = 0);
}
