/*
 * Two contracts for call meeting details. One side sends a detail, and the other listens for raw
 * deliveries.
 */
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails
{
    public interface ICallMeetingDetailPublisher
    {
        Task Send(CallMeetingDetail callMeetingDetails);
    }

    public interface ICallMeetingDetailsReceiver
    {
        Task ListenForConnectMessage(AsyncEventHandler<BasicDeliverEventArgs> eventHandler);

        /// <summary>
        /// Turns a raw delivery that reached the listener above into a parsed, validated meeting
        /// detail.
        /// </summary>
        CallMeetingDetail GetParsedAndValidated(BasicDeliverEventArgs args);
    }

}
