/*
 * Subscribes a caller-supplied handler to container status messages. The first call opens a
 * channel and declares the exchange. Every call then declares a queue through QueueHelper and
 * attaches a new consumer to it. The handler receives raw deliveries and does its own parsing.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus
{
    public class ContainerStatusReceiver : IDisposable, IContainerStatusReceiver
    {
        readonly ILogger<ContainerStatusReceiver> _logger;
        readonly IRabbitClient _rabbitClient;
        IChannel? _channel;

        public ContainerStatusReceiver(IRabbitClient rabbitClient, ILogger<ContainerStatusReceiver> logger) {
            _rabbitClient = rabbitClient;
            _logger = logger;
        }

        public async Task ListenForContainerStatusData(AsyncEventHandler<BasicDeliverEventArgs> eventHandler) {
            if(_channel == null) {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareContainerStatusExchange(_channel);
            }
            var declareResult = await QueueHelper.CreateContainerStatusQueue(_channel);
            AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(_channel);
            consumer.ReceivedAsync += eventHandler;
            _logger.JalviviaInformation($"Starting container status receiver");
            // With autoAck set to true, the broker treats each message as acknowledged once it is
            // delivered, so a handler that fails does not cause redelivery.
            await _channel.BasicConsumeAsync(declareResult.QueueName, true, consumer);
        }

        public void Dispose() {
            _channel?.Dispose();
        }
    }
}
