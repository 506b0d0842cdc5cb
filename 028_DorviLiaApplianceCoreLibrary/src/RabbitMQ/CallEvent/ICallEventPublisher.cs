/*
 * Contract for publishing a single call event.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;

public interface ICallEventPublisher
{
    Task SendCallEvent(CallEvent callEvent);
}
