/*
 * Contract for subscribing to call events through a plain synchronous EventHandler of CallEvent.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;

public interface ICallEventReceiver
{
    public Task ListenForCallEvents(EventHandler<CallEvent> eventHandler);
}
