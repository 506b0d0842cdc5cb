/*
 * Publishes container status snapshots to the "container_status" exchange, opening a channel and
 * declaring the exchange on the first send. Each snapshot is wrapped in a Message with a fresh
 * GUID, version 1 and content type "ContainerStatus", and is sent with an empty routing key.
 */
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus
{
    public class ContainerStatusPublisher : IDisposable, IContainerStatusPublisher
    {
        readonly IRabbitClient _rabbitClient;
        IChannel? _channel;
        readonly int _version = 1;
        readonly string _messageContentType = "ContainerStatus";

        public ContainerStatusPublisher(IRabbitClient rabbitClient) {
            _rabbitClient = rabbitClient;
        }
        public async Task SendContainerStatusData(Container.ContainerStatusData containerStatusData) {
            if(_channel == null) {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareContainerStatusExchange(_channel);
            }
            var guid = Guid.NewGuid().ToString();
            var genericMessageWrapper = new Message<Container.ContainerStatusData> {
                Id = guid,
                Timestamp = DateTimeOffset.UtcNow,
                Version = _version,
                ContentType = _messageContentType,
                Content = containerStatusData
            };
            // This is the AMQP per-message expiration in milliseconds. The broker drops a status
            // that is not consumed within 30 seconds, so stale states are not delivered later.
            var basicProperties = new BasicProperties {
                Expiration = "30000" // milliseconds
            };
            await _rabbitClient.PublishMessage(genericMessageWrapper, "container_status", _channel, string.Empty, basicProperties);
        }

        /// <summary>
        /// Only the channel is disposed, not the IRabbitClient.
        /// </summary>
        public void Dispose() {
            _channel?.Dispose();
        }
    }
}
