/*
 * Declares publishing a typed message with an optional routing key.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ;

public interface IConnectMessagePublisher
{
    string MessageContentType { get; }

    Task SendGeneric<T>(T contentInstance, string routingKey = "");
}
