/*
 * Declares setting, and reading back, one string event handler for consumers.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ;

public interface IConsumerSettings
{
    void SetConsumerCallback(EventHandler<string> eventHandler);

    EventHandler<string> GetConsumerCallback();
}
