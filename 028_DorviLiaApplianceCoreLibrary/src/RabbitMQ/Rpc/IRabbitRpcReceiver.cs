/*
 * Contract for registering an async handler for incoming connect messages.
 */
using RabbitMQ.Client.Events;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

public interface IRabbitRpcReceiver
{
    Task ListenForConnectMessage(AsyncEventHandler<BasicDeliverEventArgs> eventHandler);
}
