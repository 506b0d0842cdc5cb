/*
 * Contract for serving requests with a registered handler that turns a request message into a
 * reply message.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

public interface IRabbitRpcServer
{
    Task RegisterRequestHandler(Func<Message<object>, Task<Message<object>>> requestHandler);
}
