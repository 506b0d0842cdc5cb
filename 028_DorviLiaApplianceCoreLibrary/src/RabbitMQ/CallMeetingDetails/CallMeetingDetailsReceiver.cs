/*
 * Subscribes to the meeting details exchange and turns raw deliveries into CallMeetingDetail
 * objects. GetParsedAndValidated takes one delivery and returns either its content or null when
 * the message cannot be used.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using System;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using RabbitMQ.Client.Events;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails
{
    public class CallMeetingDetailsReceiver : ConnectMessageReceiverBase, ICallMeetingDetailsReceiver
    {
        /// <summary>
        /// Typed logger used for the validation warnings below.
        /// </summary>
        ILogger<CallMeetingDetailsReceiver> _logger;

        /// <summary>
        /// The exchange name and type must match CallMeetingDetailPublisher.
        /// </summary>
        public CallMeetingDetailsReceiver(IRabbitClient rabbitClient, ILogger<CallMeetingDetailsReceiver> logger) : base("call_meeting_details",
            "fanout", true, rabbitClient, logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The checks run in order. A version above 1, a content type other than
        /// "CallMeetingDetails", or a blank GatewayCallActivityId each reject the message with a
        /// warning; versions 0 and 1 pass. A parsing exception is logged and also yields null
        /// instead of propagating.
        /// </summary>
        public CallMeetingDetail? GetParsedAndValidated(BasicDeliverEventArgs args) {
            try {
                var message = _rabbitClient.ParseReceivedMessage<CallMeetingDetail>(args);
                if(message.Version > 1) {
                    _logger.JalviviaWarning($"Received CallMeetingDetail message with version {message.Version}, ignoring.");
                    return null;
                }
                if(message.ContentType != "CallMeetingDetails") {
                    _logger.JalviviaWarning("Received CallMeetingDetail message with content type " + message.ContentType + ", ignoring.");
                    return null;
                }
                if(String.IsNullOrWhiteSpace(message.Content?.GatewayCallActivityId) ) {
                    _logger.JalviviaWarning("Received CallMeetingDetail message with no GatewayCallActivityId " + message.ContentType + ", ignoring.");
                    return null;
                }
                return message?.Content;
            } catch(System.Exception e) {
                _logger.JalviviaWarning(e, "Failed with '" + e.Message + "' when trying to parse incomming CallMeetingDetail message from RabbitMq.");
                return null;
            }
        }
    }
}
