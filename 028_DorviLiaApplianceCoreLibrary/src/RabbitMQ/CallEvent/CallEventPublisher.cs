/*
 * Publishes call events to the "call_events" exchange. The first send creates the channel and
 * declares the exchange, and later sends reuse them. Each event is wrapped in a Message with a
 * fresh GUID, the send time, version 1 and content type "CallEvent". Publish failures are logged
 * and swallowed, so the caller is not interrupted by them.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent
{
    public class CallEventPublisher : IDisposable, ICallEventPublisher
    {
        readonly ILogger<CallEventPublisher> _logger;
        readonly IRabbitClient _rabbitClient;

        readonly int _version;
        readonly string _messageContentType;
        IChannel? _channel;

        public CallEventPublisher(IRabbitClient rabbitClient, ILogger<CallEventPublisher> logger)
        {
            _logger = logger;
            _rabbitClient = rabbitClient;
            _version = 1;
            _messageContentType = "CallEvent";
        }
        public async Task SendCallEvent(CallEvent callEvent)
        {
            // This lazy setup sits outside the try, so a failure to open the channel or declare
            // the exchange reaches the caller instead of being logged.
            if (_channel == null)
            {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareCallEventExchange(_channel);
            }
            try
            {
                var guid = Guid.NewGuid().ToString();
                var genericMessageWrapper = new Message<CallEvent>
                {
                    Id = guid,
                    Timestamp = DateTimeOffset.UtcNow,
                    Version = _version,
                    ContentType = _messageContentType,
                    Content = callEvent
                };
                await _rabbitClient.PublishMessage(genericMessageWrapper, "call_events", _channel);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"Failed to publish call event. Call ID: {callEvent.CallId} | Call Event ID: {callEvent.CallEventId} | Timestamp: {callEvent.Timestamp}");
            }
        }

        /// <summary>
        /// Only the channel is disposed; the IRabbitClient is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _channel?.Dispose();
        }
    }
}
