using Docker.DotNet;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Log;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using RabbitMQ.Client.Events;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using DorviLia.FC.Library.Models;
using DorviLia.FC.GatewayLauncher.Helpers;
using System.Threading;
using System.Threading.Tasks;
using Unleash;

namespace DorviLia.FC.GatewayLauncher
{
	/// <summary>
	/// Background worker that takes get gateway requests from RabbitMQ. It reserves capacity,
	/// starts the gateway container and replies. It also resubscribes at a priority that matches
	/// free capacity and rebuilds the receiver when a recreate is requested.
	/// </summary>
	public class GetGatewayRequestWorker: BackgroundService
	{
		private readonly ContainerGatekeeper _containerGatekeeper;
		private readonly IRabbitClient _rabbitClient;
		private readonly IBubbaBrokerClient _bubbaBrokerClient;
		private readonly RabbitMqServiceMessageHelper _serviceMessageHelper;
		private readonly IGetGatewayPublisher _getGatewayPublisher;
		private readonly IUnleash _unleash;
		private readonly ILogger<GetGatewayRequestWorker> _logger;
		private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _lifetime;

		private readonly GetGatewayReceiverHealthConfig _receiverHealthConfig = new GetGatewayReceiverHealthConfig();
		private readonly GetGatewayReceiverHealthState _receiverHealthState = new GetGatewayReceiverHealthState();
		private readonly GetGatewayReceiverHealthMonitor _receiverHealthMonitor;
		private GetGatewayReceiver _getGatewayReceiver;

		private const int _supportedMessageVersion = 1;
		private readonly string _serverZone;
		private readonly float _dualScreenWeight = 2.0f;
		private readonly float _gatewayCpuCap;
		private int _consumerPriority = 1;
		private CancellationToken _cancellationToken;
		private readonly ILoggerFactory _loggerFactory;

		public GetGatewayRequestWorker(
			ContainerGatekeeper containerGatekeeper,
			IRabbitClient rabbitClient,
			IBubbaBrokerClient bubbaBrokerClient,
			RabbitMqServiceMessageHelper serviceMessageHelper,
			IGetGatewayPublisher getGatewayPublisher,
			IUnleash unleash,
			ILoggerFactory loggerFactory,
			Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime
		)
		{
			_rabbitClient = rabbitClient;
			_bubbaBrokerClient = bubbaBrokerClient;
			_containerGatekeeper = containerGatekeeper;
			_serviceMessageHelper = serviceMessageHelper;
			_getGatewayPublisher = getGatewayPublisher;
			_unleash = unleash;
			_lifetime = lifetime;
			_loggerFactory = loggerFactory;
			_logger = loggerFactory.CreateLogger<GetGatewayRequestWorker>();
			_serverZone = Environment.GetEnvironmentVariable("SERVER_ZONE");

			// Get the dual screen weight. Used to set internal capacty for dual screen calls is stricter than for single screen calls. Default to 2.0
			if (float.TryParse(Environment.GetEnvironmentVariable("DUAL_SCREEN_WEIGHT"), out var dualScreenWeight))
			{
				_dualScreenWeight = dualScreenWeight;
			}
			// Get the cpu max cap that bubbaGW will use (uses float CpuCap value)
			if (float.TryParse(Environment.GetEnvironmentVariable("GATEWAY_CPU_CAP"), out var cpuCap))
			{
				_gatewayCpuCap = cpuCap;
			}

			// Only positive whole seconds are used; any other value keeps the default.
			if (int.TryParse(Environment.GetEnvironmentVariable("GET_GATEWAY_HEARTBEAT_INTERVAL_SECONDS"), out var heartbeatSeconds) && heartbeatSeconds > 0)
			{
				_receiverHealthConfig.HeartbeatInterval = TimeSpan.FromSeconds(heartbeatSeconds);
			}
			if (int.TryParse(Environment.GetEnvironmentVariable("GET_GATEWAY_STALE_TIMEOUT_SECONDS"), out var staleSeconds) && staleSeconds > 0)
			{
				_receiverHealthConfig.NoReceivedMessagesTimeout = TimeSpan.FromSeconds(staleSeconds);
			}
			if (string.IsNullOrWhiteSpace(_serverZone))
			{
				// Default zone is DEFAULT, and if needed could be used to set up multiple GW pool on one RabbitMQ instance
				_serverZone = "DEFAULT";
			}

			// Built after the zone default is applied so the monitor never gets an empty zone.
			_receiverHealthMonitor = new GetGatewayReceiverHealthMonitor(_receiverHealthConfig, _receiverHealthState, _getGatewayPublisher, _lifetime, _logger, _serverZone);
		}

		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			// Stored so the shutdown handler, which gets no token, can tell a service stop from an
			// unexpected channel close.
			_cancellationToken = stoppingToken;

			// Create and setup receiver for get gateway requests
			await SetupGetGatewayReceiver();

			while (!stoppingToken.IsCancellationRequested)
			{
				try
				{
					if (_receiverHealthState.RecreateRequested)
					{
						// Cleared before the rebuild, so a request raised during
						// SetupGetGatewayReceiver stays set for the next pass. It is also cleared
						// when the connection is closed, and then waits for a new request.
						_receiverHealthState.RecreateRequested = false;
						if (_rabbitClient.ConnectionIsOpen)
						{
							// The old receiver is disposed first so only one consumer is
							// subscribed at a time.
							_getGatewayReceiver.Dispose();
							await SetupGetGatewayReceiver();
						}
					}

					// Check if Skype has sent Stop listener message
					await HandleStopListenerMessage(stoppingToken);

					if (_unleash.IsEnabled("gwl-use-capacity-handler", defaultValue: true))
					{
						await HandleCapacity(stoppingToken);
					}

					// Automatically resubscribe if consumer has been down too long.
					MonitorConsumerRegistration();

					// Check AMQP connection and publish AMQP heartbeat
					await HandleGetGatewayHeartbeat();
				}
				catch (Exception e)
				{
					_logger.JalviviaError(e, $"Failed with {e.Message} in process that listens to AMQP messages from ResourceManager.");
				}

				//delay
				try
				{
					// Each pass runs at most every 10 seconds, longer when a step above blocks.
					await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
				}
				catch (Exception e) when (e is not OperationCanceledException)
				{
					//just to pause service from the exception mode		
				}
			}

			// The receiver is disposed before the client it uses.
			_getGatewayReceiver.Dispose();
			_rabbitClient.Dispose();
		}

		private void RequestReceiverRecreate(string reason)
		{
			_logger.JalviviaWarning($"Will recreate listener. Reason: {reason}");
			_receiverHealthState.MarkReceiverRecreateRequested();
		}

		private async Task HandleGetGatewayHeartbeat()
		{
			try
			{
				// RabbitMQ delivers to higher-priority consumers first, so at priority 0 this
				// consumer may see no traffic at all, heartbeats included. Refreshing the
				// timestamp keeps the stale-message timeout from recreating a receiver that is
				// only quiet.
				if (_consumerPriority < 1)
				{
					// GW does not accept messages and therefore the heartbeat protocol is not needed
					_receiverHealthState.MarkMessageReceived();
					return;
				}

				await _receiverHealthMonitor.CheckHealth();
			}
			catch (Exception e)
			{
				_logger.JalviviaWarning(e, "An error occurred while handling heartbeats");
			}
		}

		private void MonitorConsumerRegistration()
		{
			if (_getGatewayReceiver.ConsumerIsRegistered)
			{
				_receiverHealthState.MarkConsumerRegistered();
				return;
			}

			var consumerDownTime = DateTime.UtcNow - _receiverHealthState.LastConsumerRegisteredTime;
			if (consumerDownTime > _receiverHealthConfig.MaxConsumerDownTime)
			{
				_logger.JalviviaError($"Get gateway consumer has been down for {consumerDownTime.TotalSeconds} seconds. RabbitMq Connection is {(_rabbitClient.ConnectionIsOpen ? "up" : "down")}.");
				// With the connection closed nothing is requested, and the down time keeps growing
				// until the connection is back.
				if (_rabbitClient.ConnectionIsOpen)
				{
					// Minutes is only the minutes component of the span, so a limit of 90 seconds
					// reads as 1.
					RequestReceiverRecreate($"Get gateway consumer has been down for more than {_receiverHealthConfig.MaxConsumerDownTime.Minutes} minutes");
					// Resets the down-time clock so the recreate is not requested again on every
					// 10 second pass.
					_receiverHealthState.MarkConsumerRegistered();
				}
			}
		}

		/// <summary>
		/// The consumer priority is passed in at subscription, so changing it means stopping the
		/// listener and listening again. Priority 1 means a dual screen call fits and priority 0
		/// means only a single screen call does. Dual screen is checked first so the higher
		/// priority wins when both fit.
		/// </summary>
		private async Task HandleCapacity(CancellationToken stoppingToken)
		{
			// Check if we have capacity for a dual screen call specifically
			if (_containerGatekeeper.CheckCapacityConcurrent(true))
			{
				if (_consumerPriority == 0)
				{
					_logger.JalviviaInformation("Regained capacity for dual screen calls, will resubscribe with priority 1");

					_consumerPriority = 1;
					await _getGatewayReceiver.StopGetGatewayListener();
					await _getGatewayReceiver.ListenToGetGatewayRequests(SubscribeToIncomingGatewayRequestsFromRabbitMq, _serverZone, _consumerPriority);
				}
				return;
			}

			// Check if we have capacity for a single screen call
			if (_containerGatekeeper.CheckCapacityConcurrent(false))
			{
				if (_consumerPriority == 1)
				{
					_logger.JalviviaInformation("Have no capacity for dual screen call, will resubscribe with priority 0");
					_consumerPriority = 0;
					await _getGatewayReceiver.StopGetGatewayListener();
					await _getGatewayReceiver.ListenToGetGatewayRequests(SubscribeToIncomingGatewayRequestsFromRabbitMq, _serverZone, _consumerPriority);
				}
				return;
			}

			// Max capacity is reached, have to stop listening to new requests
			_logger.JalviviaInformation("Max capacity is reached, will stop listener.");
			await _getGatewayReceiver.StopGetGatewayListener();
			// Polls every 3 seconds with the listener stopped. This blocks the main loop, so no
			// heartbeat, stop-listener or recreate handling runs until capacity returns. On
			// shutdown it returns with the listener still stopped.
			while (true)
			{
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);

					if (_containerGatekeeper.CheckCapacityConcurrent(true))
					{
						_consumerPriority = 1;
						break;
					}

					if (_containerGatekeeper.CheckCapacityConcurrent(false))
					{
						_consumerPriority = 0;
						break;
					}
				}
				catch (OperationCanceledException)
				{
					// Service is stopping
					return;
				}
			}

			_logger.JalviviaInformation($"Regained capacity, will start listener with priority {_consumerPriority}");
			// Reset before resubscribing so the time spent with the listener stopped is not
			// counted as consumer downtime by MonitorConsumerRegistration.
			_receiverHealthState.MarkConsumerRegistered();
			await _getGatewayReceiver.ListenToGetGatewayRequests(SubscribeToIncomingGatewayRequestsFromRabbitMq, _serverZone, _consumerPriority);
		}

		private async Task HandleStopListenerMessage(CancellationToken stoppingToken)
		{
			// Check if Skype has sent a messages with backOff timer or releaseClientAddresses typed message
			if (_serviceMessageHelper.ShouldStopGetGatewayListener)
			{
				var resumeListenerTimeout = TimeSpan.FromMinutes(3);
				_logger.JalviviaInformation($"Stopping get gateway listener. Resuming in {resumeListenerTimeout.Minutes} minutes, if service is not restarted...");

				await _getGatewayReceiver.StopGetGatewayListener();
				try
				{
					// This also blocks the main loop for the full 3 minutes. The flag is reset
					// only after the wait, and on shutdown the method returns with the listener
					// stopped.
					await Task.Delay(resumeListenerTimeout, stoppingToken);
				}
				catch
				{
					// Do nothing if execution is cancelled by the service shutdown.
					return;
				}

				_logger.JalviviaInformation("Resuming get gateway listener since timeout was exceeded");
				_serviceMessageHelper.ShouldStopGetGatewayListener = false;
				await _getGatewayReceiver.ListenToGetGatewayRequests(SubscribeToIncomingGatewayRequestsFromRabbitMq, _serverZone, _consumerPriority);
			}
		}

		private async Task SetupGetGatewayReceiver()
		{
			_logger.JalviviaInformation("Setting up GetGatewayReceiver");

			_getGatewayReceiver = new GetGatewayReceiver(_rabbitClient, _loggerFactory.CreateLogger<GetGatewayReceiver>());
			await _getGatewayReceiver.ListenToGetGatewayRequests(SubscribeToIncomingGatewayRequestsFromRabbitMq, _serverZone, _consumerPriority);
			// The shutdown handler is attached after subscribing, so a channel close during the
			// first listen does not request a recreate.
			_getGatewayReceiver.RegisterShutdownHandler(ReceiverShutdownHandler);
		}

		private Task ReceiverShutdownHandler(object sender, RabbitMQ.Client.Events.ShutdownEventArgs shutdownArgs)
		{
			try
			{
				_logger.JalviviaInformation($"{nameof(GetGatewayReceiver)} channel shut down by {shutdownArgs.Initiator}. Exception causing shutdown: {shutdownArgs.Exception}");
				// No recreate while the service is stopping or the connection is down. This
				// handler has no token parameter of its own, so it reads the stored one.
				if (_rabbitClient.ConnectionIsOpen && !_cancellationToken.IsCancellationRequested)
				{
					RequestReceiverRecreate($"{nameof(GetGatewayReceiver)} channel shut down unexpectedly");
				}
			}
			catch (Exception e)
			{
				_logger.JalviviaError(e, "An error occurred while handling receiver shutdown");
			}
			return Task.CompletedTask;
		}

		private async Task SubscribeToIncomingGatewayRequestsFromRabbitMq(object sender, BasicDeliverEventArgs args)
		{
			try
			{
				// Marked before parsing, so any delivery, even one that later fails to parse,
				// counts as the receiver being alive.
				_receiverHealthState.MarkMessageReceived();

				// Get Only the content (inner Message object) of the Avro object from Skype
				var message = RabbitmqMessageParsingHelper.GetMessageWithContentAsJsonObject(args);

				if (message.ContentType == "GetGatewayHeartbeat")
				{
					_logger.JalviviaDebug("Received GetGatewayHeartbeat from " + message.SenderId);
					// ACK all messages, right after parsing has been successful
					await _getGatewayReceiver.SendBasicAck(args.DeliveryTag);
					return;
				}

				// If the unexpected content type arrives, it will be discarded, because it can not be processed. AKA send back NACK
				if (message.ContentType != "GetGatewayRequest")
				{
					_logger.JalviviaError($"Recevied GetGatewayRequest with unsupported content content type - {message.ContentType}");
					// Not requeued, so a type no launcher can handle is not redelivered forever.
					await _getGatewayReceiver.SendBasicNack(args.DeliveryTag, requeue: false);
					return;
				}

				// Parse message with created content type. ParseReceivedMessage also parses inner sturct of the object.
				var request = _rabbitClient.ParseReceivedMessage<CreateGatewayContent>(args);
				// Make sure we can parse the received version. Requeue if not.
				if (request.Version > _supportedMessageVersion)
				{
					_logger.JalviviaError(
						$"Received request with unsupported version ({request.Version}), will not accept call. " +
						$"Sending basic.nack with requeue on. This might happen during upgrade");
					// Requeued so a launcher that supports the newer version can take it.
					await _getGatewayReceiver.SendBasicNack(args.DeliveryTag, requeue: true);
					return;
				}
				var createGatewayContent = request.Content;

				// Create instanceId in the same way as ContainerGatekeeper does. Used to check for available reservations
				var containerInstanceId = _bubbaBrokerClient.CreateInstanceIdForMediaContainer(createGatewayContent.ToURI, createGatewayContent.GatewayCallActivityId, createGatewayContent.DualScreen);

				// Check capacity and reserve
				var isTrue = _containerGatekeeper.TryReserveContainer(containerInstanceId, createGatewayContent.DualScreen, out var reservation);
				if (!isTrue)
				{
					// Client will receive no response, and will timeout (2s) and try next broker.

					// If debug level logging is disabled or unwanted, we can log only first rows of the log
					var logMessage = $"Call not accepted, are at max call capacity of {_containerGatekeeper.MaxSimultaneousCalls} calls.\n" +
					                 $"SipCallId:'{createGatewayContent.SIPCallId}', ToUri:'{createGatewayContent.ToURI}' Sending basic.nack with requeue on.";

					// Capacity details are built only when debug logging is on.
					if (!_logger.IsEnabled(LogLevel.Debug))
					{
						_logger.JalviviaInformation(logMessage);
					}
					else
					{
						var capacityDetails = _containerGatekeeper.GetCapacityDetails(true);
						var logMessageDebug = $"{logMessage}\n\n{capacityDetails}";
						_logger.JalviviaDebug(logMessageDebug);
					}

					// Reject the message and requeue it. Another GWL will resend the request (if available resources). If other
					// GWLs don't respond and timeout occurs in ResourceManager, it will retry and requeue
					await _getGatewayReceiver.SendBasicNack(args.DeliveryTag, requeue: true);
					return;
				}

				_logger.JalviviaDebug("SendBasicAck to RabbitMQ server. Message accepted");
				// Acked as soon as a reservation is held, so the request is not redelivered. A
				// failed container start is then reported through the Error response.
				await _getGatewayReceiver.SendBasicAck(args.DeliveryTag);

				var initialGetGatewayResponse = new GetGatewayResponse
				{
					RequestState = GetGatewayResponse.RequestStateEnum.ACCEPTED,
					OriginalMessageId = request.Id,
					SipHostName = NetworkHelper.GetHostname(),
					ResponseCreatedAt = DateTime.UtcNow
				};

				// The Accepted reply goes out before the slow container start so the requester
				// knows this launcher has taken the call.
				await _getGatewayReceiver.SendGetGatewayResponse(initialGetGatewayResponse, args);

				_logger.JalviviaInformation(
					$"[{createGatewayContent.SIPCallId}] Starting gateway container - " +
					$"From URI -> {createGatewayContent.FromURI} | To URI -> {createGatewayContent.ToURI} " +
					$"| Meeting Type -> {createGatewayContent.Type}");
				// Uses the instance id from the reservation, not the locally built one, so the
				// container matches its reserved resources.
				var getGatewayResponse = await TryStartGatewayContainer(reservation.InstanceId, createGatewayContent, request.Id, reservation.Alloc);

				if (getGatewayResponse.RequestState == GetGatewayResponse.RequestStateEnum.COMPLETED)
				{
					_logger.JalviviaInformation(
						$"[{createGatewayContent.SIPCallId}] Get gateway request: {getGatewayResponse.RequestState} " +
						$"- Gateway SIP port -> {getGatewayResponse.SipPort}");
				}
				else
				{
					_logger.JalviviaError(
						$"[{createGatewayContent.SIPCallId}] Get gateway request: {getGatewayResponse.RequestState} - ");
				}

				await _getGatewayReceiver.SendGetGatewayResponse(getGatewayResponse, args);
			}
			catch (Exception e)
			{
				_logger.JalviviaError(e, $"Failed with {e.Message} when handling get gateway request");
				try
				{
					// Relay the resource request to the next queue by sending a NACK and requeueing
					await _getGatewayReceiver.SendBasicNack(args.DeliveryTag, requeue: true);
				}
				catch (Exception ex)
				{
					_logger.JalviviaError(ex, "Failed to send NACK after the gateway request failed");
				}
			}
		}

		private async Task<GetGatewayResponse> TryStartGatewayContainer(string containerInstanceId, CreateGatewayContent createGatewayContent, string id, Library.Helpers.CpuAllocation alloc)
		{
			var getGatewayResponse = new GetGatewayResponse
			{
				OriginalMessageId = id,
				SipHostIp = NetworkHelper.GetMyIpAddress(),
				ResponseCreatedAt = DateTime.UtcNow,
				SipHostName = NetworkHelper.GetHostname(),
				SipContactHost = GatewayHelper.GetSipContactHost()
			};

			try
			{	
				// Check if we are meant to use a dual-screen-weighted CPU cap
				float actualCpuCap = _gatewayCpuCap;
				// With GATEWAY_CPU_CAP 1.5 and the default weight 2.0, a dual screen call gets a
				// cap of 3.0. With GATEWAY_CPU_CAP unset the cap is 0 for both call types.
				if (createGatewayContent.DualScreen) {
					actualCpuCap *= _dualScreenWeight;
				}

				// Use the instance id created during reservation. This will be used for log and other local environment-based operations like additional port allocations, to store meeting id, etc
				var sipPort = await _bubbaBrokerClient.RunBubbaGateway(createGatewayContent, containerInstanceId, actualCpuCap, alloc);

				getGatewayResponse.SipPort = sipPort;
				getGatewayResponse.RequestState = GetGatewayResponse.RequestStateEnum.COMPLETED;
			}
			catch (Exception e)
			{
				_logger.JalviviaError(e, $"Was not able to start gateway container for call with id {createGatewayContent.SIPCallId}");

				getGatewayResponse.RequestState = GetGatewayResponse.RequestStateEnum.FAILED;
			}

			return getGatewayResponse;
		}
	}
}
