/*
 * Contract for publishing container status data.
 */
using DorviLia.Appliance.Core.Library.Container;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus;

public interface IContainerStatusPublisher
{
    Task SendContainerStatusData(ContainerStatusData containerStatusData);
}
