/*
 * Publishes RabbitMQ messages over one channel per instance, which is created on the first send
 * and disposed with the instance. SendGeneric wraps a payload in a Message<T> with a new id, the
 * UTC time, the configured version and content type, then sends it to the exchange set at
 * construction. SendGenericMessage sends a ready message, taking exchange, routing key and
 * properties per call. Publish errors are logged and swallowed, but creating the channel and
 * declaring the exchange run before the try block and can throw to the caller.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.Core.Library.Log.ModernLog;
using System;

namespace DorviLia.Appliance.Core.Library.RabbitMQ
{
	public class ConnectMessagePublisherBase : IRabbitRpcPublisher, IDisposable
	{
		private readonly ILogger _logger;
		private readonly IRabbitClient _rabbitClient;
		private IChannel _channel;
		private readonly PublisherInfo _publisherInfo;
		private readonly int _versionNumber;
		public string MessageContentType { get; }

		/// <summary>
		/// Full constructor; the five-argument overload forwards here with version 1.
		/// </summary>
		public ConnectMessagePublisherBase(
			IRabbitClient rabbitClient,
			ILogger logger,
			string messageContentType,
			string exchangeName,
			string exchangeType,
			int versionNumber
			)
		{
			_rabbitClient = rabbitClient;
			_logger = logger;
			_publisherInfo = new PublisherInfo()
			{
				ExchangeName = exchangeName,
				ExchangeType = exchangeType
			};
			MessageContentType = messageContentType;
			_versionNumber = versionNumber;
		}


		/// <summary>
		/// For publishers that name their content type and send version 1 messages.
		/// </summary>
		public ConnectMessagePublisherBase(IRabbitClient rabbitClient, ILogger logger, string name, string exchangeName, string exchangeType)
			: this(rabbitClient, logger, name, exchangeName, exchangeType, 1)
		{
		}

		/// <summary>
		/// Sets only the client and logger, leaving publisher info, content type and version unset;
		/// this pairs with SendGenericMessage, which takes its exchange data per call.
		/// </summary>
		public ConnectMessagePublisherBase(IRabbitClient rabbitClient, ILogger logger)
		{
			_rabbitClient = rabbitClient;
			_logger = logger;
		}

		public async Task SendGeneric<T>(T contentInstance, string routingKey = "")
		{
			// The exchange is declared only when the channel is first created, so later sends
			// reuse both without declaring again.
			if (_channel == null)
			{
				_channel = await _rabbitClient.CreateNewChannel();

				if (!string.IsNullOrEmpty(_publisherInfo.ExchangeName))
				{
					await _channel.ExchangeDeclareAsync(_publisherInfo.ExchangeName, _publisherInfo.ExchangeType);
				}
			}

			try
			{
				var message = new Message<T>()
				{
					Id = Guid.NewGuid().ToString(),
					Timestamp = DateTimeOffset.UtcNow,
					Version = _versionNumber,
					ContentType = MessageContentType,
					Content = contentInstance
				};

				await _rabbitClient.PublishMessage(message, _publisherInfo.ExchangeName, _channel, basicProperties: null, routingKey: routingKey);
			}
			catch (Exception ex)
			{
				_logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to publish an '{MessageContentType}' {_publisherInfo} RabbitMq message.");
			}
		}

		public async Task SendGenericMessage<T>(Message<T> message, PublisherInfo publisherInfo)
		{
			if (_channel == null)
			{
				_channel = await _rabbitClient.CreateNewChannel();

				// Only the exchange from the first call's publisherInfo is declared; later calls
				// naming other exchanges depend on those exchanges already existing.
				if (!string.IsNullOrEmpty(publisherInfo.ExchangeName))
				{
					await _channel.ExchangeDeclareAsync(publisherInfo.ExchangeName, publisherInfo.ExchangeType);
				}
			}

			try
			{
				await _rabbitClient.PublishMessage(message, publisherInfo.ExchangeName, _channel, routingKey: publisherInfo.RoutingKey, basicProperties: publisherInfo.PublishProperties);
			}
			catch (Exception ex)
			{
				_logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to publish an '{message.ContentType}' {publisherInfo} RabbitMq message.");
			}
		}
		/// <summary>
		/// Disposes the shared channel if a send created it.
		/// </summary>
		public void Dispose()
		{
			_channel?.Dispose();
		}
	}
}
