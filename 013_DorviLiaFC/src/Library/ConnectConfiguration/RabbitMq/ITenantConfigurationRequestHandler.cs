/*
 * Takes a RabbitMQ message with an untyped payload and returns a reply message of the same shape.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.FC.Library.ConnectConfiguration.RabbitMq;

public interface ITenantConfigurationRequestHandler
{
    Task<Message<object>> ProcessRequest(Message<object> message);
}
