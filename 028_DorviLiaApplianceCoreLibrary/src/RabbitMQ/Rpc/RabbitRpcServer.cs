/*
 * Answers request/reply messages arriving on one queue. RegisterRequestHandler subscribes through
 * a receiver built from ReceiverInfo. Each delivery is parsed into a Message<object> and passed to
 * the caller's handler. The returned message is published to the queue named in the request's
 * ReplyTo and carries the request's CorrelationId, so the requester can match the reply. Failures
 * in parsing, handling or sending are logged and swallowed, so a bad request gets no reply while
 * the subscription keeps running.
 */
using RabbitMQ.Client.Events;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

public class RabbitRpcServer : IRabbitRpcServer
{
    private readonly ILogger<RabbitRpcServer> _logger;
    private readonly ConnectMessageReceiverBase _rpcReceiver;
    private readonly ConnectMessagePublisherBase _rpcResponsePublisher;
    private readonly ReceiverInfo _receiverInfo;

    public RabbitRpcServer(IRabbitClient rabbitClient, ReceiverInfo receiverInfo, ILoggerFactory loggerFactory)
    {
        _receiverInfo = receiverInfo;
        _logger = loggerFactory.CreateLogger<RabbitRpcServer>();
        _rpcReceiver = new ConnectMessageReceiverBase(rabbitClient, _logger, receiverInfo);
        // Response uses default exchange "" to reply directly to the ReplyTo queue
        _rpcResponsePublisher = new ConnectMessagePublisherBase(rabbitClient, _logger);
    }

    /// <summary>
    /// No request is answered until this is called. The parser throws on an empty body, invalid
    /// JSON or null Content, so the handler only ever sees a message with content, which Newtonsoft
    /// deserializes as a JToken.
    /// </summary>
    public async Task RegisterRequestHandler(Func<Message<object>?, Task<Message<object>>> requestHandler)
    {
        await _rpcReceiver.ListenForConnectMessage(async (sender, args) =>
        {
            try
            {
                var requestMessage = RabbitmqMessageParsingHelper.GetMessageWithContentAsJsonObject(args);
                var responseMessage = await requestHandler(requestMessage);
                // Reached only when the handler returns; if the handler throws, the reply is
                // skipped.
                await SendResponse(responseMessage, args);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the consumer stays subscribed and the
                // requester receives nothing for this message.
                _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when handling requests for ExchangeName:{_receiverInfo?.ExchangeName}, QueueName:{_receiverInfo?.QueueName}, QueueBindingKey:{_receiverInfo?.QueueBindingKey}.");
            }
        });
    }

    private async Task SendResponse<TOutput>(Message<TOutput> response, BasicDeliverEventArgs eventArgs)
    {
        try
        {
            // Only CorrelationId is carried over from the request; other request properties are
            // not copied to the reply.
            var properties = new global::RabbitMQ.Client.BasicProperties
            {
                CorrelationId = eventArgs.BasicProperties.CorrelationId
            };

            // With exchange "", the broker's default exchange delivers straight to the queue whose
            // name equals RoutingKey, which here is the request's ReplyTo.
            var publisherInfo = new PublisherInfo
            {
                ExchangeName = "",  // Default exchange routes directly by queue name
                ExchangeType = "direct",
                PublishProperties = properties,
                RoutingKey = eventArgs.BasicProperties.ReplyTo
            };

            await _rpcResponsePublisher.SendGenericMessage(response, publisherInfo);
        }
        catch (Exception ex)
        {
            // The response may be null if the handler returned null, hence the null-conditional
            // access in this log line.
            _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when sending response for ContentType:'{response?.ContentType}', Version:{response?.Version}, Id:{response?.Id}");
        }
    }
}
