/*
 * Contract for sending a wrapped message of any type with the given publisher info.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

public interface IRabbitRpcPublisher
{
    Task SendGenericMessage<T>(Message<T> message, PublisherInfo publisherInfo);
}
