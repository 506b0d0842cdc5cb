/*
 * Sends typed messages through the "service_message" exchange to one kind of service on one
 * server. The routing key joins the receiving service and the server IP. This matches the queue
 * name that ServiceMessageReceiver builds from the same two values.
 */
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage
{
    public class ServiceMessagePublisher<T> : IDisposable, IServiceMessagePublisher<T>
    {
        readonly IRabbitClient _rabbitClient;
        readonly ServiceType _receivingService;
        IChannel? _channel;
        readonly int _version = 1;

        public ServiceMessagePublisher(IRabbitClient rabbitClient, ServiceType receivingService) {
            _rabbitClient = rabbitClient;
            _receivingService = receivingService;
            
        }
        public async Task SendServiceMessage(T? serviceMessage, string serverIp) {
            if(_channel == null) {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareServiceMessageExchange(_channel);
            }
            var guid = Guid.NewGuid().ToString();
            // ContentType is the type's full name, for example "System.String" when T is string.
            var genericMessageWrapper = new Message<T?> {
                Id = guid,
                Timestamp = DateTimeOffset.UtcNow,
                Version = _version,
                ContentType = typeof(T).ToString(),
                Content = serviceMessage
            };
            // Unconsumed messages expire after 30 seconds.
            var basicProperties = new BasicProperties {
                Expiration = "30000" // milliseconds
            };
            string routingKey = $"{_receivingService}-{serverIp}";
            await _rabbitClient.PublishMessage(genericMessageWrapper, "service_message", _channel, routingKey, basicProperties);
        }

        public void Dispose() {
            _channel?.Dispose();
        }
    }
}
