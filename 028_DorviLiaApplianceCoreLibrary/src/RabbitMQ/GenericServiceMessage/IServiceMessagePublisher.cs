/*
 * Generic contract for sending a service message of type T to the server given by serverIp.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;

public interface IServiceMessagePublisher<T>
{
    Task SendServiceMessage(T serviceMessage, string serverIp);
}
