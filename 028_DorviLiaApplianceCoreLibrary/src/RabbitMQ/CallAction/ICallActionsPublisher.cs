/*
 * Contract for sending a call action for one call, with an optional publisher id.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAction;

public interface ICallActionsPublisher
{
    Task SendCallAction(CallAction callAction, string callId, string publisherId = "");
}
