/*
 * Consumes gateway requests from the get_gateway queue for one zone and sends replies to each
 * request's reply-to address. Acknowledgement is manual: handlers must call SendBasicAck or
 * SendBasicNack with the delivery tag. These calls go through the same shared channel, because
 * delivery tags belong to the channel that delivered them. ConsumerIsRegistered tracks broker
 * register and unregister callbacks for health checks. RegisterShutdownHandler needs
 * ListenToGetGatewayRequests to run first, and StopGetGatewayListener cancels the consumer by its
 * stored tag.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;

public class GetGatewayReceiver : IDisposable, IGetGatewayReceiver
{
    private readonly IRabbitClient _rabbitClient;
    private ILogger<GetGatewayReceiver> _logger;

    private readonly int _version;
    private readonly string _messageContentType;

    // initialize to null for fast recovery after a connection failure
    private IChannel? _channel;

    // Used to store async shutdown handler from outside of the class, so it can be unregistered in this class
    private AsyncEventHandler<ShutdownEventArgs>? _shutdownHandler;

    /// <summary>
    /// Tag returned by the most recent BasicConsumeAsync, which StopGetGatewayListener uses to
    /// cancel it.
    /// </summary>
    private string _consumerTag;
    
    public GetGatewayReceiver(IRabbitClient rabbitClient, ILogger<GetGatewayReceiver> logger)
    {
        _rabbitClient = rabbitClient;
        _logger = logger;

        _version = 1;
        _messageContentType = "GetGatewayResponse";
    }

    //This is used in health check to determine if the GetGateway listener is running
    public bool ConsumerIsRegistered { get; private set; }

    /// <summary>
    /// Reuses the channel if one exists, but declares the exchange and zone queue and starts a
    /// fresh consumer on every call. autoAck is false, so each delivery stays unacknowledged until
    /// the handler's ack or nack.
    /// </summary>
    public async Task ListenToGetGatewayRequests(AsyncEventHandler<BasicDeliverEventArgs> eventHandler, string zone = "DEFAULT", int priority = 0)
    {
        if(_channel is null)
        {
            _channel = await _rabbitClient.CreateNewChannel();
        }
             
        await ExchangeHelper.DeclareGetGatewayExchange(_channel);

        var queueResult = await QueueHelper.CreateGetGatewayQueue(_channel, zone);
        
        var consumer = new AsyncEventingBasicConsumer(_channel);

        //Remove previously added handler to avoid adding it multiple times
        consumer.ReceivedAsync -= eventHandler;

        consumer.ReceivedAsync += eventHandler;

        // These callbacks are the only places, apart from StopGetGatewayListener, that change
        // ConsumerIsRegistered.
        consumer.RegisteredAsync += (sender, args) =>
        {
            _logger.JalviviaInformation("Consumer is registered. Consumer Tag: " + String.Join(",", args.ConsumerTags));
            ConsumerIsRegistered = true;
            return Task.CompletedTask;
        };

        consumer.UnregisteredAsync += (sender, args) =>
        {
            _logger.JalviviaWarning("Consumer was unregistered. Consumer Tag: " + String.Join(",", args.ConsumerTags));
            ConsumerIsRegistered = false;
            return Task.CompletedTask;
        };



        // RabbitMQ consumer priority: while active, consumers with a higher x-priority on the same
        // queue get deliveries before lower ones.
        Dictionary<string, object?> arguments = new()
        {
            {"x-priority", priority}
        };

        _logger.JalviviaInformation("Starting GetGatewayReceiver listener");
        _consumerTag = await _channel.BasicConsumeAsync(queueResult.QueueName, false, string.Empty, arguments, consumer);
    }

    /// <summary>
    /// Keeps the handler so Dispose can detach it. Removing before adding keeps it attached once
    /// even when registered repeatedly.
    /// </summary>
    public void RegisterShutdownHandler(AsyncEventHandler<ShutdownEventArgs> ShutdownHandler)
    {
        if (_channel is null)
        {
            throw new Exception(
                "Channel is null. Remember to run ListenToGetGatewayRequests before registering a shutdown handler");
        }

        _shutdownHandler = ShutdownHandler;

        //Remove previously added shutdown handler to avoid adding it multiple times
        _channel.ChannelShutdownAsync -= ShutdownHandler;
        _channel.ChannelShutdownAsync += ShutdownHandler;

    }
    public async Task StopGetGatewayListener()
    {
        try
        {
            // Cleared before the cancel is sent, so health checks report not running even if the
            // cancel fails; failures are only logged.
            ConsumerIsRegistered = false;
            _logger.JalviviaDebug("Sending basic cancel for consumer tag " + _consumerTag);
            await _channel.BasicCancelAsync(_consumerTag, false);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to stop queue consumer with tag " + _consumerTag);
        }
    }

    //Used in gateway allocation and response from an agent
    public async Task SendGetGatewayResponse(GetGatewayResponse getGatewayResponse, BasicDeliverEventArgs eventArgsFromGetGatewayRequest)
    {
        // Replies can be sent without a prior listen, since a channel is created on demand.
        if(_channel is null)
        {
            _channel = await _rabbitClient.CreateNewChannel();
        }
        
        var responseMessage = new Message<GetGatewayResponse>
        {
            Id = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.UtcNow,
            Version = _version,
            ContentType = _messageContentType,
            Content = getGatewayResponse
        };

        // For a request from GetGatewayPublisher.SendGetGatewayRequest, this is the default
        // exchange plus that publisher's id, which routes the reply to its private queue.
        var replyToPublicationAddress = eventArgsFromGetGatewayRequest.BasicProperties.ReplyToAddress;
        await _rabbitClient.PublishMessage(responseMessage, replyToPublicationAddress.ExchangeName, _channel, replyToPublicationAddress.RoutingKey);
    }

    /// <summary>
    /// Acknowledges a single delivery; multiple is false, so earlier unacknowledged tags are left
    /// as they are.
    /// </summary>
    public async Task SendBasicAck(ulong deliveryTag)
    {
        await _channel.BasicAckAsync(deliveryTag: deliveryTag, multiple: false);
    }

    /// <summary>
    /// Rejects a single delivery; with requeue true, the default, the broker can deliver it again,
    /// possibly to another consumer.
    /// </summary>
    public async Task SendBasicNack(ulong deliveryTag, bool requeue = true)
    {
        await _channel.BasicNackAsync(deliveryTag: deliveryTag, multiple: false, requeue: requeue);
    }

    /// <summary>
    /// Errors while detaching the handler or releasing the channel are logged rather than thrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _channel.ChannelShutdownAsync -= _shutdownHandler;
            _channel?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to dispose channel for GetGatewayReceiver");
        }
    }
}
