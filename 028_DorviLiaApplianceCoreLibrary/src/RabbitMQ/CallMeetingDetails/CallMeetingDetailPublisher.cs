/*
 * Publishes CallMeetingDetail objects to the "call_meeting_details" fanout exchange with an empty
 * routing key, which fanout ignores. The name passed here, "CallMeetingDetails", is the same text
 * that CallMeetingDetailsReceiver requires as the message content type.
 */
using DorviLia.Appliance.Core.Library.CallTelemetry;
using System;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using RabbitMQ.Client;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails
{
    public class CallMeetingDetailPublisher : ConnectMessagePublisherBase, ICallMeetingDetailPublisher
    {
        public CallMeetingDetailPublisher(
        IRabbitClient rabbitClient,
        ILogger<CallMeetingDetailPublisher> logger)
        : base(
            rabbitClient: rabbitClient,
            logger: logger,
            name: "CallMeetingDetails",
            exchangeName: "call_meeting_details",
            exchangeType: "fanout")
        {
        }

        public async Task Send(CallMeetingDetail content) {
            await base.SendGeneric(content, "");
        }
    }
}
