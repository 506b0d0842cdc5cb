/*
 * Sends gateway requests and heartbeats to the get_gateway exchange and receives replies on a
 * private queue. Each instance has one publisher id, which names both the reply-to routing key on
 * requests and the queue that ListenForResponses consumes, so replies meant for this instance land
 * there. The channel is created lazily under a lock, with publisher confirms enabled, and is
 * shared by both send methods. A publish waits at most 10 seconds on its cancellation token.
 * Dispose releases the response receiver and the channel.
 */
using System.Threading.RateLimiting;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;
using Message = DorviLia.Appliance.Core.Library.RabbitMQ.Models.Message<DorviLia.Appliance.Core.Library.RabbitMQ.Models.CreateGatewayContent>;
using HeartbeatMessage = DorviLia.Appliance.Core.Library.RabbitMQ.Models.Message<string>;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;

public class GetGatewayPublisher : IDisposable, IGetGatewayPublisher
{
    private readonly ILogger<GetGatewayPublisher> _logger;
    private readonly IRabbitClient _rabbitClient;
    private readonly int _version = 1;
    /// <summary>
    /// Fixed for the instance's lifetime; the reply queue and every request's reply-to routing key
    /// both use it.
    /// </summary>
    private readonly string _publisherId;
    
    /// <summary>
    /// Stays null until EnsureChannelExists assigns a channel that is fully set up.
    /// </summary>
    private IChannel? _channel;
    private readonly SemaphoreSlim _channelInitializationLock = new(1,1);

    /// <summary>
    /// Created on the first ListenForResponses call and reused by later ones.
    /// </summary>
    private ConnectMessageReceiverBase _responseReceiver;

    private GetGatewayPublisher(IRabbitClient rabbitClient, ILogger<GetGatewayPublisher> logger, string publisherId)
    {
        _rabbitClient = rabbitClient;
        _logger = logger;
        _publisherId = publisherId;
    }

    public GetGatewayPublisher(IRabbitClient rabbitClient, ILogger<GetGatewayPublisher> logger)
    {
        _rabbitClient = rabbitClient;
        _logger = logger;
        _publisherId = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Fixing the publisher id lets a test know the reply queue name in advance.
    /// </summary>
    public static IGetGatewayPublisher GatewayPublisherForTests(IRabbitClient rabbitClient, ILogger<GetGatewayPublisher> logger,
        string publisherId)
    {
        return new GetGatewayPublisher(rabbitClient, logger, publisherId);
    }

    /// <summary>
    /// Expects a reply, because the reply-to address points back at this instance's queue. The zone
    /// is used as routing key. The message id is returned to the caller.
    /// </summary>
    public async Task<string> SendGetGatewayRequest(CreateGatewayContent createGatewayContent, string zone = "DEFAULT",
        int messageTTLms = 30000)
    {
        await EnsureChannelExists();

        var messageId = Guid.NewGuid().ToString();

        var message = new Message
        {
            Id = messageId,
            Timestamp = DateTimeOffset.UtcNow,
            Version = _version,
            ContentType = "GetGatewayRequest",
            Content = createGatewayContent,
        };

        var properties = new BasicProperties();
        // The empty exchange name is the AMQP default exchange, which routes by queue name, here
        // the queue declared in ListenForResponses.
        var publicationAddress = new PublicationAddress("direct", string.Empty, _publisherId);
        properties.ReplyToAddress = publicationAddress;
        // AMQP takes expiration as milliseconds in string form; the default 30000 becomes "30000",
        // so the broker drops the request if it sits queued for 30 seconds.
        properties.Expiration = messageTTLms.ToString();

        //10 second timeout should be enough to guarantee publisher confirm
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
        await _rabbitClient.PublishMessage(message, "get_gateway", _channel,
            zone, properties, true, cts.Token);

        return messageId;
    }

    public async Task<string> SendGetGatewayHeartbeat(string senderId, string zone = "DEFAULT",
        int messageTTLms = 30000)
    {
        await EnsureChannelExists();

        var messageId = Guid.NewGuid().ToString();

        // The sender is identified by SenderId, and no reply-to is set, so heartbeats get no reply
        // on this instance's queue.
        HeartbeatMessage heartbeatMessage = new()
        {
            Id = messageId,
            Timestamp = DateTimeOffset.UtcNow,
            Version = _version,
            SenderId = senderId,
            ContentType = "GetGatewayHeartbeat",
            Content = "heartbeat",
        };

        var properties = new BasicProperties
        {
            Expiration = messageTTLms.ToString()
        };

        //10 second timeout should be enough to guarantee publisher confirm
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
        await _rabbitClient.PublishMessage(heartbeatMessage, "get_gateway", _channel,
            zone, properties, true, cts.Token);

        return messageId;
    }

    public async Task ListenForResponses(AsyncEventHandler<BasicDeliverEventArgs> responseHandler)
    {
        if (_responseReceiver == null)
        {
            // The queue is non-durable, exclusive and auto-deleted, so it lives only as long as
            // this connection's consumer. Its messages are auto-acknowledged.
            var receiverInfo = new ReceiverInfo()
            {
                ExchangeName = string.Empty,
                ExchangeType = ExchangeType.Direct,
                QueueName = _publisherId,
                DurableQueue = false,
                ExclusiveQueue = true,
                AutoDeleteQueue = true,
                AutoAck = true,
                RequiredSubscription = true,
            };

            _responseReceiver = new ConnectMessageReceiverBase(_rabbitClient, _logger, receiverInfo);
        }

        await _responseReceiver.ListenForConnectMessage(responseHandler);
    }

    /// <summary>
    /// Ensures one channel exists using double-checked locking. The unlocked check keeps the common
    /// path cheap, and the check inside the lock stops two concurrent first calls from each
    /// creating a channel.
    /// </summary>
    private async Task EnsureChannelExists()
    {
        //First check is method does the channel exist, if not acquire lock. Afterwards, check if it has been recreated
        if (_channel is not null) return;

        await _channelInitializationLock.WaitAsync();
        IChannel? channel = null;
        try
        {
            if (_channel is not null) return;

            // Confirmation tracking lets publishes wait for broker confirms, and the rate limiter
            // caps how many unconfirmed publishes can be outstanding.
            var channelOptions = new CreateChannelOptions(
                publisherConfirmationsEnabled: true,
                publisherConfirmationTrackingEnabled: true,
                outstandingPublisherConfirmationsRateLimiter:
                new ThrottlingRateLimiter(100, 50),
                consumerDispatchConcurrency: 1
            );

            channel = await _rabbitClient.CreateNewChannel(channelOptions);

            // Fires when the broker returns a message it could not route; such returns are only
            // logged.
            channel.BasicReturnAsync += async (_, args) =>
            {
                _logger.JalviviaWarning($"Unroutable publish in {nameof(GetGatewayPublisher)} - " +
                                                  $"Exchange={args.Exchange} | RoutingKey={args.RoutingKey} | ReplyCode={args.ReplyCode} | ReplyText={args.ReplyText}");
                await Task.CompletedTask;
            };

            await ExchangeHelper.DeclareGetGatewayExchange(channel);

            // The field is assigned only after the exchange is declared, so other callers never
            // use a half-prepared channel.
            _channel = channel;
        }
        catch
        {
            // On failure the partly built channel is released and _channel stays null, so the next
            // send tries again.
            channel?.Dispose();
            throw;
        }
        finally
        {
            _channelInitializationLock.Release();
        }
    }


    public void Dispose()
    {
        _responseReceiver?.Dispose();
        _channel?.Dispose();
    }
}
