using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.Library
{
	/// <summary>
	/// Hosted service that subscribes to call-heartbeat and call-meeting-details messages and runs
	/// the dead-call check loop.
	/// </summary>
	public class ConnectEndReasonService : BackgroundService
	{
		private readonly ILogger<ConnectEndReasonService> _logger;
		private readonly TimeSpan _workerLoopInterval;
		private readonly CallHeartbeatHandler _callHeartbeatHandler;

		private readonly ICallHeartbeatReceiver _callHeartbeatReceiver;
		private readonly ICallMeetingDetailsReceiver _callMeetingDetailsReceiver;
		private readonly IRabbitClient _rabbitClient;

		public ConnectEndReasonService(IRabbitClient rabbitClient, ICallHeartbeatReceiver callHeartbeatReceiver, ICallMeetingDetailsReceiver callMeetingDetailsReceiver, CallHeartbeatHandler callHeartbeatHandler, ILogger<ConnectEndReasonService> logger)
		{
			_workerLoopInterval = TimeSpan.FromSeconds(15);

			_rabbitClient = rabbitClient;
			_callHeartbeatHandler = callHeartbeatHandler;
			_logger = logger;
			_callHeartbeatReceiver = callHeartbeatReceiver;
			_callMeetingDetailsReceiver = callMeetingDetailsReceiver;
		}

		/// <summary>
		/// Integration tests should create an instance of the 'ConnectEndReasonService' using a common method that sets up the listener with a short workerloop, as we don't need the default 15s interval.
		/// </summary>
		private ConnectEndReasonService(IRabbitClient rabbitClient, CallHeartbeatHandler heartbeatHandler, TimeSpan workerloopInterval, ILoggerFactory loggerFactory)
		{
			_workerLoopInterval = workerloopInterval;

			_rabbitClient = rabbitClient;
			_callHeartbeatHandler = heartbeatHandler;
			_logger = loggerFactory.CreateLogger<ConnectEndReasonService>();
			_callHeartbeatReceiver = new CallHeartbeatReceiver(_rabbitClient, loggerFactory.CreateLogger<CallHeartbeatReceiver>());
			_callMeetingDetailsReceiver = new CallMeetingDetailsReceiver(_rabbitClient, loggerFactory.CreateLogger<CallMeetingDetailsReceiver>());
		}

		/// <summary>
		/// Uses a 1-second loop so dead calls are detected quickly.
		/// </summary>
		public static async Task<ConnectEndReasonService> CreateAndStartListenerForIntegrationTests(IRabbitClient rabbitClient, CallHeartbeatHandler heartbeatHandler, ILoggerFactory loggerFactory)
		{
			ConnectEndReasonService service = new ConnectEndReasonService(rabbitClient, heartbeatHandler, TimeSpan.FromSeconds(1), loggerFactory);
			await service.StartAsync(CancellationToken.None);
			return service;
		}

		// Events that gets called when the service recieves information from RabbitMq via either the 'call-heartbeat' or speficially 'call-meeting-details' that this service subscribes to.
		private Task HeartbeatEventHandler(object sender, BasicDeliverEventArgs args)
		{
			try
			{
				var parsedEvent = _rabbitClient.ParseReceivedMessage<CallMonitorDataClass>(args);
				// Only message version 1 or lower is accepted. Newer formats are dropped rather
				// than parsed as the old shape.
				if (parsedEvent.Version > 1)
				{
					_logger.JalviviaWarning($"Received heartbeat message with version {parsedEvent.Version}, ignoring...");
					return Task.CompletedTask;
				}

				if (parsedEvent.ContentType != "CallHeartbeat")
				{
					_logger.JalviviaWarning($"Received heartbeat message with content type {parsedEvent.ContentType}, ignoring...");
					return Task.CompletedTask;
				}

				var heartbeat = parsedEvent.Content;
				// The envelope timestamp replaces any timestamp in the content. TimeLastActive and
				// the end time therefore come from it.
				heartbeat.TimeStamp = parsedEvent.Timestamp;

				_logger.JalviviaDebug($"Received new heartbeat event from call: {heartbeat.GatewayCallActivityID}");

				// Handling is synchronous, so the completed task is returned right after.
				_callHeartbeatHandler.HandleNewCallHeartbeat(heartbeat);
			}
			catch (Exception e)
			{
				_logger.JalviviaError($"An error occured while trying to parse call heartbeat {e.Message}");
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Handler for 'call-meeting-details' messages via RabbitMQ. Relays updated meeting info if the client uses an external meeting provider (such as Teams)
		/// </summary>
		private async Task MeetingDetailsEventHandler(object sender, BasicDeliverEventArgs args)
		{
			try
			{
				var parsedEvent = _rabbitClient.ParseReceivedMessage<CallMeetingDetail>(args);
				if (parsedEvent.Version > 1)
				{
					_logger.JalviviaWarning($"Received meeting details message with version {parsedEvent.Version}, ignoring...");
					return;
				}

				if (parsedEvent.ContentType != "CallMeetingDetails")
				{
					_logger.JalviviaWarning($"Received meeting details message with content type {parsedEvent.ContentType}, ignoring...");
					return;
				}

				if (String.IsNullOrWhiteSpace(parsedEvent.Content?.GatewayCallActivityId))
				{
					_logger.JalviviaWarning($"Received meeting details message with no GatewayCallActivityId {parsedEvent.ContentType}, ignoring...");
					return;
				}

				await _callHeartbeatHandler.HandleUpdateCallsessionWithMeetinginfo(parsedEvent.Content);
			}
			catch (Exception e)
			{
				_logger.JalviviaError($"An error occured while trying to parse call heartbeat {e.Message}");
			}
		}

		// Start listening for call heartbeats and meeting details from RabbitMq, then start the worker loop responsible for checking dead calls.
		public override async Task StartAsync(CancellationToken cancellationToken)
		{
			// Subscriptions begin before ExecuteAsync loads unfinished calls. A heartbeat can
			// create a session first, which is why that load skips existing keys.
			await _callHeartbeatReceiver.ListenForConnectMessage(HeartbeatEventHandler);
			await _callMeetingDetailsReceiver.ListenForConnectMessage(MeetingDetailsEventHandler);

			await base.StartAsync(cancellationToken);
		}

		/// <summary>
		/// Worker loop that runs every '_workerLoopInterval' seconds, checking calls in the '_callHeartbeatHandler' to see if they're finished. 
		/// If the calls are finished, the call worker updates the calls in the database with end reasons.
		/// </summary>
		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			this._logger.JalviviaInformation("Starting connect end reason service");

			// Calls left open in the database become monitored, so they still get ended if their
			// heartbeats never arrive.
			await _callHeartbeatHandler.TryAddUnfinishedCallsFromDatabase();

			while (!stoppingToken.IsCancellationRequested)
			{
				try
				{
					// The check runs before the first delay, so it also happens right after
					// startup.
					await _callHeartbeatHandler.CheckForDeadCalls();
					await Task.Delay(_workerLoopInterval, stoppingToken);
				}
				catch (OperationCanceledException)
				{
					// On shutdown, a final check runs before the client is disposed. The loop then
					// exits because the token is cancelled.
					await _callHeartbeatHandler.CheckForDeadCalls();
					this._rabbitClient.Dispose();
				}
				catch (Exception e)
				{
					_logger.JalviviaError(e, $"Failed with '{e.Message}'.");
				}
			}
		}
	}
}
