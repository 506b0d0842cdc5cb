/*
 * Listens for service messages addressed to this service on a given server. The queue is named
 * "{service}-{serverIp}", the same string ServiceMessagePublisher uses as its routing key. The
 * caller's handler receives each raw delivery. The channel and exchange are set up on the first
 * call only, and every call declares the queue and adds a consumer.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage
{
    public class ServiceMessageReceiver<T> : IDisposable, IServiceMessageReceiver<T>
    {
        readonly ILogger<ServiceMessageReceiver<T>> _logger;
        readonly IRabbitClient _rabbitClient;
        readonly ServiceType _receivingService;
        IChannel? _channel;

        public ServiceMessageReceiver(IRabbitClient rabbitClient, ServiceType service, ILogger<ServiceMessageReceiver<T>> logger) {
            _rabbitClient = rabbitClient;
            _receivingService = service;
            _logger = logger;
        }

        public async Task ListenForServiceMessage(AsyncEventHandler<BasicDeliverEventArgs> eventHandler, string serverIp) {
            if(_channel == null) {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareServiceMessageExchange(_channel);
            }
            string queueName = $"{_receivingService}-{serverIp}";
            var declareResult = await QueueHelper.CreateServiceMessageQueue(_channel, queueName);
            AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(_channel);
            consumer.ReceivedAsync += eventHandler;
            _logger.JalviviaInformation($"Starting service message receiver");
            // autoAck is true, so messages count as acknowledged on delivery, whatever the handler
            // then does.
            await _channel.BasicConsumeAsync(declareResult.QueueName, true, consumer);
        }
        public void Dispose() {
            _channel?.Dispose();
        }
    }
}
