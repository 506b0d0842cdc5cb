/*
 * Consumes call events from a queue bound to the call-event exchange and hands each parsed
 * CallEvent to one registered EventHandler. Deliveries are auto-acknowledged, so a message is gone
 * from the queue whether or not parsing succeeds. The channel and exchange are set up once and
 * reused, while each listen call declares the queue and starts another consumer.
 * ListenForRawCallEvents is protected, which lets derived classes consume unparsed deliveries.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;

public class CallEventReceiver : ICallEventReceiver, IDisposable
{
    private readonly ILogger<CallEventReceiver> _logger;
    private readonly IRabbitClient _rabbitClient;
    IChannel? _channel;
    private EventHandler<CallEvent>? _externalToNotify;

    public CallEventReceiver(IRabbitClient rabbitClient, ILogger<CallEventReceiver> logger)
    {
        _rabbitClient = rabbitClient;
        _logger = logger;
    }

    public async Task ListenForCallEvents(EventHandler<CallEvent> eventHandler)
    {
        await ListenForRawCallEvents(EventHandlerForIncommingCallEventsOnRabbitMq);
        _externalToNotify = eventHandler;
    }

    /// <summary>
    /// Bridges raw deliveries to the external handler: parses the body as a CallEvent envelope and
    /// forwards its content. Deliveries with null content are dropped without notice.
    /// </summary>
    private Task EventHandlerForIncommingCallEventsOnRabbitMq(object sender, BasicDeliverEventArgs args)
    {
        if (_externalToNotify != null)
        {
            var rabbitMessage = _rabbitClient.ParseReceivedMessage<CallEvent>(args);

            CallEvent? callEvent;
            try 
            { 
                callEvent = rabbitMessage.Content;
            }
            catch(Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to deserialize RabbitMq Message.Content into a CallEvent. Content: {rabbitMessage.Content}");
                return Task.CompletedTask;
            }

            if (callEvent == null)
            {
                return Task.CompletedTask;
            }

            _externalToNotify?.Invoke(this, callEvent);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call declares the queue again and attaches another consumer to the shared channel.
    /// </summary>
    protected async Task ListenForRawCallEvents(AsyncEventHandler<BasicDeliverEventArgs> eventHandler)
    {
        if(_channel == null)
        {
            _channel = await _rabbitClient.CreateNewChannel();
            await Helpers.ExchangeHelper.DeclareCallEventExchange(_channel);
        }

        var queueResult = await Helpers.QueueHelper.CreateCallEventQueue(_channel);
        var consumer = new AsyncEventingBasicConsumer(_channel);

       consumer.ReceivedAsync += eventHandler;
         
        _logger.JalviviaInformation("Starting call event consumer");
        await _channel.BasicConsumeAsync(queueResult.QueueName, autoAck: true, consumer);

    }

    public void Dispose()
    {
        _channel?.Dispose();
    }

}
