/*
 * Publishes call join details to RabbitMQ inside a Message envelope with version 1 and content
 * type CallJoinDetails. The first send opens a channel and declares the exchange, and later sends
 * reuse that channel. Errors are logged and swallowed, so a caller gets no signal that a send
 * failed.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.ConnectWebSites.Models;
using RabbitMQ.Client;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Publishers;

public class CallJoinDetailsPublisher : IDisposable, ICallJoinDetailsPublisher
{
    private readonly ILogger<CallJoinDetailsPublisher> _logger;
    private readonly IRabbitClient _rabbitClient;
    private const int Version = 1;
    private const string MessageContentType = "CallJoinDetails";
    /// <summary>
    /// Stays null until the first send and is then reused for the rest of the publisher's lifetime.
    /// </summary>
    private RabbitMQ.Client.IChannel? _channel;

    public CallJoinDetailsPublisher(IRabbitClient rabbitClient, ILogger<CallJoinDetailsPublisher> logger)
    {
        _rabbitClient = rabbitClient;
        _logger = logger;
    }

    public async Task SendCallJoinDetails(CallJoinDetails callJoinDetails)
    {
        try
        {
            // If CreateNewChannel succeeds but the exchange declaration throws, _channel is
            // already set, so the next send skips the declaration.
            if (_channel == null)
            {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareCallJoinDetailsExchange(_channel);
            }

            var message = new Message<CallJoinDetails>
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.UtcNow,
                Version = Version,
                ContentType = MessageContentType,
                Content = callJoinDetails
            };

            // Publishes under the name call_join_details and also passes the call id as the final
            // argument.
            await _rabbitClient.PublishMessage(message, "call_join_details", _channel,
                callJoinDetails.CallId);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex,
                $"Failed to publish quick connect call join details. Call id: {callJoinDetails.CallId}");
        }
    }

    public void Dispose()
    {
        _rabbitClient.Dispose();
    }
}
