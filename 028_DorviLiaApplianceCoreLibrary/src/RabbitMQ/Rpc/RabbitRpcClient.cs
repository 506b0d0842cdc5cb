/*
 * Performs request/response calls over RabbitMQ. Each request is published with a new correlation
 * id and this client's reply queue, and the caller then awaits a TaskCompletionSource stored in
 * _callbackMapper. One listener, started by the first request, completes the matching entry when a
 * reply arrives, and a per-request timer fails the entry if no reply comes in time. Whichever side
 * acts on an entry first decides the outcome.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;

public class RabbitRpcClient : IRabbitRpcClient
{
	private readonly ILogger<RabbitRpcClient> _logger;
	private readonly IRabbitRpcPublisher _rpcPublisher;
	private readonly IRabbitRpcReceiver _rpcResponseReceiver;

	private readonly PublisherInfo _publisherInfo;

	private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _callbackMapper = new();

	private readonly string _responseQueueName;

	private bool _isResponseReceiverStarted = false;
	private readonly SemaphoreSlim _startingReceiverLock = new(1, 1);

	public RabbitRpcClient(IRabbitClient rabbitClient, PublisherInfo publisherInfo, ILoggerFactory loggerFactory, IRabbitRpcPublisher? rpcPublisher = null, IRabbitRpcReceiver? rpcReceiver = null)
	{
		_responseQueueName = Guid.NewGuid().ToString();
		_publisherInfo = publisherInfo;
		_logger = loggerFactory.CreateLogger<RabbitRpcClient>();
		_rpcPublisher = rpcPublisher ?? new ConnectMessagePublisherBase(rabbitClient, _logger);

		// An empty exchange name is RabbitMQ's default exchange, which routes by queue name. A
		// responder that publishes to the random ReplyTo value therefore reaches only this
		// instance's queue.
		var receiverInfo = new RabbitMQ.Models.ReceiverInfo()
		{ ExchangeName = "", ExchangeType = "direct", QueueName = _responseQueueName };
		_rpcResponseReceiver = rpcReceiver ?? new ConnectMessageReceiverBase(rabbitClient, _logger, receiverInfo);
	}

	public async Task<Message<TOutput>> RequestAsync<TInput, TOutput>(Message<TInput> requestMessage, int timeoutMilliseconds = 10000)
	{
		await AssureThatResponseReceiverIsStarted();

		string correlationId = Guid.NewGuid().ToString();

		PublisherInfo publisherInfoForRequest = new(_publisherInfo)
		{
			PublishProperties = new global::RabbitMQ.Client.BasicProperties()
			{
				CorrelationId = correlationId,
				ReplyTo = _responseQueueName
			}
		};

		// Continuations run asynchronously so that completing the task from the consumer callback
		// does not run the caller's code on the consumer's thread.
		TaskCompletionSource<string> taskCompletionSourceForRequest = new(TaskCreationOptions.RunContinuationsAsynchronously);

		var cts = new CancellationTokenSource();
		cts.CancelAfter(timeoutMilliseconds);

		// The timeout is armed before publishing, so it also limits the time spent sending. It
		// uses TrySetException, so if a reply has already completed the task, the timeout does
		// nothing.
		var ctr = cts.Token.Register(() =>
		{
			taskCompletionSourceForRequest.TrySetException(
				new OperationCanceledException(
					$"Rabbit RPC client request timed out after {timeoutMilliseconds} ms, " +
					$"correlationId: {correlationId}, Content type: {typeof(TInput).Name}"));
		});

		try
		{
			// The entry is added before publishing so that a reply arriving before the send
			// returns still finds its waiter.
			_callbackMapper.TryAdd(correlationId, taskCompletionSourceForRequest);
			await _rpcPublisher.SendGenericMessage(requestMessage, publisherInfoForRequest);

			// This will throw if timeout has passed
			string responseString = await taskCompletionSourceForRequest.Task;
			var responseMessage = RabbitmqMessageParsingHelper.ParseReceivedMessageString<TOutput>(responseString);

			return responseMessage;
		}
		finally
		{
			// This runs after success, timeout and publish failure alike, and it does nothing if
			// the listener already removed the entry.
			_callbackMapper.TryRemove(correlationId, out _);
			await ctr.DisposeAsync();
		}
	}

	public async Task<TOutput> RequestAsync<TInput, TOutput>(TInput requestMessage, int timeoutMilliseconds = 10000)
	{
		var message = new Message<TInput>()
		{
			ContentType = typeof(TInput).Name,
			Version = 1,
			Id = Guid.NewGuid().ToString(),
			Content = requestMessage,
		};

		return (await RequestAsync<TInput, TOutput>(message, timeoutMilliseconds)).Content!;
	}

	private async Task AssureThatResponseReceiverIsStarted()
	{
		// The flag is checked once without the lock and again inside it, so concurrent first calls
		// start the receiver only once. If starting throws, the flag stays false and the next
		// request tries again.
		if (_isResponseReceiverStarted)
			return;

		await _startingReceiverLock.WaitAsync();
		try
		{
			if (!_isResponseReceiverStarted)
			{
				await StartResponseReceiver();
				_isResponseReceiverStarted = true;
			}
		}
		finally
		{
			_startingReceiverLock.Release();
		}
	}

	private async Task StartResponseReceiver()
	{
		await _rpcResponseReceiver.ListenForConnectMessage((sender, eventArgs) =>
		{
			string? body = null;

			try
			{
				string? messageCorrelationId = eventArgs.BasicProperties.CorrelationId;

				if (!string.IsNullOrEmpty(messageCorrelationId))
				{
					byte[] receivedBytes = eventArgs.Body.ToArray();
					body = Encoding.UTF8.GetString(receivedBytes);

					// Replies with no correlation id, or with an id that is no longer mapped (for
					// example after the request timed out), are dropped without logging.
					if (_callbackMapper.TryRemove(messageCorrelationId, out var waitingRequest))
					{
						waitingRequest.TrySetResult(body);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.JalviviaError(ex, $"Failed with '{ex.Message}' when handling message. " +
					$"CorrelationId:{eventArgs?.BasicProperties?.CorrelationId}, " +
					$"RoutingKey:{eventArgs?.RoutingKey}, " +
					$"Body(first 300):{TruncatedText(body, 300)}");
			}

			return Task.CompletedTask;
		});
	}

	private static string? TruncatedText(string? text, int maxLength)
	{
		// For example, a 500-character body becomes its first 300 characters plus "[..]", while
		// null or shorter text is returned unchanged.
		return text != null && text.Length > maxLength ? (text.Substring(0, maxLength) + "[..]") : text;
	}
}
