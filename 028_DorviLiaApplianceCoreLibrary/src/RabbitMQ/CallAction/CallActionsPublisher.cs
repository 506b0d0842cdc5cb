/*
 * Publishes call actions to the call_actions exchange, wrapping each CallAction in a versioned
 * Message envelope with a fresh id and UTC timestamp. The first send creates one channel and
 * declares the exchange on it, and later sends reuse that channel until Dispose releases it. Any
 * exception while publishing is logged and swallowed, so callers never see a failure.
 */
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAction;

public class CallActionsPublisher : ICallActionsPublisher
{
    private readonly ILogger<CallActionsPublisher> _logger;
    private readonly IRabbitClient _rabbitClient;
    private const int Version = 1;
    private const string MessageContentType = "CallAction";
    // initialize to null for fast recovery after a connection failure
    IChannel? _channel;

    public CallActionsPublisher(IRabbitClient rabbitClient, ILogger<CallActionsPublisher> logger)
    {
        _rabbitClient = rabbitClient;
        _logger = logger;
    }

    public async Task SendCallAction(CallAction callAction, string callId, string publisherId = "")
    {
        try
        {
            if (_channel is null)
            {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareCallActionsExchange(_channel);
            }

            var message = new Message<CallAction>()
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.UtcNow,
                Version = Version,
                ContentType = MessageContentType,
                Content = callAction
            };

            var properties = new BasicProperties();

            // With a publisher id, the reply-to address names the default exchange (empty name)
            // and that id as routing key, so a reply reaches a queue named after it. An empty or
            // omitted id sets no reply-to.
            if (!String.IsNullOrEmpty(publisherId))
            {
                var publicationAddress = new PublicationAddress(ExchangeType.Direct, String.Empty, publisherId);
                properties.ReplyToAddress = publicationAddress;
            }


            // callId goes in the routing-key slot, so which queues get the action depends on how
            // they bind to call_actions.
            await _rabbitClient.PublishMessage(message, "call_actions", _channel, callId, properties);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Failed to publish call action {callAction}. Call id: {callId}");
        }
    }

    public void Dispose()
    {
        _channel?.Dispose();
    }
}
