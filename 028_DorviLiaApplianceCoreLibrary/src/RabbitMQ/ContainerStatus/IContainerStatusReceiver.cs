/*
 * Contract for consuming container status deliveries through a RabbitMQ async handler.
 */
using RabbitMQ.Client.Events;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus;

public interface IContainerStatusReceiver
{
    Task ListenForContainerStatusData(AsyncEventHandler<BasicDeliverEventArgs> eventHandler);
}
