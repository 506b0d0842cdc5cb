/*
 * Generic counterpart to the service message sender: it registers an async handler for messages
 * tied to serverIp.
 */
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;

public interface IServiceMessageReceiver<T>
{
    Task ListenForServiceMessage(AsyncEventHandler<BasicDeliverEventArgs> eventHandler, string serverIp);
}
