/*
 * Contract for sending gateway requests and heartbeats to a zone, and for listening to the replies
 * through a RabbitMQ async delivery handler.
 */
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;

public interface IGetGatewayPublisher
{
    /// <summary>
    /// Both sends use the DEFAULT zone unless told otherwise. Requests use a 3000 ms TTL and
    /// heartbeats use 30000 ms.
    /// </summary>
    Task<string> SendGetGatewayRequest(
        CreateGatewayContent createGatewayContent, string zone = "DEFAULT" , int messageTTLms = 3000);
    Task<string> SendGetGatewayHeartbeat(
        string senderId, string zone = "DEFAULT", int messageTTLms = 30000);
    Task ListenForResponses(AsyncEventHandler<BasicDeliverEventArgs> eventHandler);
}
