/*
 * Sets up one RabbitMQ consumer per instance, on a channel taken from the shared IRabbitClient.
 * The first ListenForConnectMessage call creates the channel, declares the exchange, sets up the
 * queue, links the consumer's lifecycle events to a RabbitSubscriptionState and starts consuming.
 * Later calls only add more handlers to that same consumer. SendBasicAck and SendBasicNack settle
 * deliveries on that channel, so they need an earlier listen call. Dispose unregisters the
 * subscription and disposes the channel.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.RabbitMQ
{
    public class ConnectMessageReceiverBase : IRabbitRpcReceiver, IDisposable
    {
        protected readonly IRabbitClient _rabbitClient;
        private readonly ReceiverInfo _receiverInfo;
        private readonly ILogger _logger;
        private IChannel? _channel;
        private AsyncEventingBasicConsumer? _consumer;
        /// <summary>
        /// Lets one caller in at a time, so two concurrent first calls cannot each create a channel
        /// and a consumer.
        /// </summary>
        private readonly SemaphoreSlim _listenForMessageLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created together with the consumer. It tracks whether the broker has the consumer
        /// registered, and it is the object shared with the client's subscription list.
        /// </summary>
        private RabbitSubscriptionState? _subscription;

        /// <summary>
        /// Builds ReceiverInfo from the exchange name, exchange type and ack mode; its other
        /// settings keep their defaults.
        /// </summary>
        protected ConnectMessageReceiverBase(string exchangeName, string exchangeType, bool autoAck, IRabbitClient rabbitClient, ILogger logger)
        {
            _receiverInfo = new ReceiverInfo()
            {
                ExchangeName = exchangeName,
                ExchangeType = exchangeType,
                AutoAck = autoAck
            };
            _rabbitClient = rabbitClient;
            _logger = logger;
        }

        public ConnectMessageReceiverBase(IRabbitClient rabbitClient, ILogger logger, ReceiverInfo receiverInfo)
        {
            _rabbitClient = rabbitClient;
            _receiverInfo = receiverInfo;
            _logger = logger;
        }

        public async Task ListenForConnectMessage(AsyncEventHandler<BasicDeliverEventArgs> eventHandler)
        {
            await _listenForMessageLock.WaitAsync();
            try
            {
                if (_channel == null)
                {
                    _channel = await _rabbitClient.CreateNewChannel();
                }
                if (_consumer == null)
                {
                    // An empty exchange name skips the declaration; any other name is declared
                    // with the configured type before QueueHelper sets up the queue.
                    if (_receiverInfo.ExchangeName != string.Empty)
                    {
                        await _channel.ExchangeDeclareAsync(_receiverInfo.ExchangeName, _receiverInfo.ExchangeType);
                    }
                    var queueResult = await QueueHelper.CreateAndBindQueue(_channel, _receiverInfo);

                    _consumer = new AsyncEventingBasicConsumer(_channel);
                    _subscription = new RabbitSubscriptionState(queueResult.QueueName);
                    // Registration, unregistration and channel shutdown all update the
                    // subscription state, so it shows whether the consumer is live.
                    _consumer.RegisteredAsync += (sender, args) =>
                    {
                        _subscription.MarkRegistered();
                        _logger.JalviviaInformation($"RabbitMQ consumer registered. Queue: '{_subscription.QueueName}'");
                        return Task.CompletedTask;
                    };
                    _consumer.UnregisteredAsync += (sender, args) =>
                    {
                        _subscription.MarkUnregistered();
                        _logger.JalviviaInformation($"RabbitMQ consumer unregistered. Queue: '{_subscription.QueueName}'");
                        return Task.CompletedTask;
                    };
                    _consumer.ShutdownAsync += (sender, args) =>
                    {
                        _subscription.MarkUnregistered();
                        _logger.JalviviaInformation($"RabbitMQ consumer channel shut down. Queue: '{_subscription.QueueName}', Initiator: {args.Initiator}, Reply code: {args.ReplyCode}, Reply text: '{args.ReplyText}', Exception: {args.Exception}");
                        return Task.CompletedTask;
                    };
                    // The handler is attached before BasicConsumeAsync, so deliveries that arrive
                    // right after consuming starts already have a handler.
                    _consumer.ReceivedAsync += eventHandler;
                    // Only receivers whose info requires it are put in the client's subscription
                    // list.
                    if (_receiverInfo.RequiredSubscription)
                    {
                        _rabbitClient.RegisterSubscription(_subscription);
                    }
                    // The ack mode comes from ReceiverInfo; when AutoAck is false, each message
                    // must be settled through SendBasicAck or SendBasicNack.
                    await _channel.BasicConsumeAsync(queue: queueResult.QueueName, autoAck: _receiverInfo.AutoAck, consumer: _consumer);
                }
                else
                {
                    // The consumer is already running, so extra handlers simply join it and each
                    // delivery goes to every attached handler.
                    _consumer.ReceivedAsync += eventHandler;
                }
            }
            catch (Exception e)
            {
                // A subscription registered during a failed setup is removed again before the
                // exception is rethrown to the caller.
                if (_subscription != null)
                {
                    _rabbitClient.UnregisterSubscription(_subscription.Id);
                }
                _logger.JalviviaWarning($"Failed with '{e.Message}' when trying to start rabbit message receiver for queue:'{_receiverInfo?.QueueName}'.");
                throw;
            }
            finally
            {
                // Released in finally so that a failure does not leave later listen calls blocked.
                _listenForMessageLock.Release();
            }
        }

        public async Task SendBasicAck(ulong deliveryTag)
        {
            // multiple: false settles only this delivery tag, not earlier unacknowledged ones.
            await _channel.BasicAckAsync(deliveryTag, multiple: false);
        }

        public async Task SendBasicNack(ulong deliveryTag, bool requeue = true)
        {
            // By default the broker requeues the rejected message; pass false so that it is not
            // requeued.
            await _channel.BasicNackAsync(deliveryTag: deliveryTag, multiple: false, requeue);
        }

        public void Dispose()
        {
            if (_subscription != null)
            {
                _rabbitClient.UnregisterSubscription(_subscription.Id);
            }
            _channel?.Dispose();
        }
    }
}
