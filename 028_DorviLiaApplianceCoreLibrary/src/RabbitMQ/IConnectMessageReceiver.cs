/*
 * Declares listening for messages through a RabbitMQ async delivery handler.
 */
using RabbitMQ.Client.Events;

namespace DorviLia.Appliance.Core.Library.RabbitMQ;

public interface IConnectMessageReceiver
{
    Task ListenForConnectMessage(AsyncEventHandler<BasicDeliverEventArgs> eventHandler);
}
