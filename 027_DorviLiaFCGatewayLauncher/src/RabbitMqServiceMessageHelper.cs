/*
 * Subscribes to RabbitMQ service messages for the gateway launcher and turns recognised commands
 * into state on this object. The constructor creates a receiver for the gateway launcher service
 * type and subscribes right away, passing this machine's IP address. Each message is parsed and
 * dropped with a warning if its version exceeds 1 or its content type is not System.String;
 * otherwise its string content is mapped to a GatewayLauncherMessage value.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.GatewayLauncher;

public class RabbitMqServiceMessageHelper
{
	/// <summary>
	/// Set to true when a stop message arrives and never cleared within this class.
	/// </summary>
	public bool ShouldStopGetGatewayListener { get; set; }

	private readonly ILogger<RabbitMqServiceMessageHelper> _logger;
	private readonly IRabbitClient _rabbitClient;
	private IServiceMessageReceiver<string> _serviceMessageReceiver;
	private const int _supportedMessageVersion = 1;
	private const string _supportedMessageContentType = "System.String"; // All messages for the Gateway Launcher should simply be a string e.g. "StopGetGatewayListener"

	public RabbitMqServiceMessageHelper(
		IRabbitClient rabbitClient,
		ILoggerFactory loggerFactory)
	{
		// Setup
		_rabbitClient = rabbitClient;
		_logger = loggerFactory.CreateLogger<RabbitMqServiceMessageHelper>();
		_serviceMessageReceiver = new ServiceMessageReceiver<string>(_rabbitClient, ServiceType.GATEWAY_LAUNCHER, loggerFactory.CreateLogger<ServiceMessageReceiver<string>>());
		// Called last, so the logger and receiver fields are assigned before any message can be
		// handled.
		SubscribeToServiceMessages();
	}


	private void SubscribeToServiceMessages()
	{
		_serviceMessageReceiver.ListenForServiceMessage(
			(sender, args) =>
			{
				try
				{
					// Validate
					var message = _rabbitClient.ParseReceivedMessage<string>(args);
					// Only newer versions are refused: version 0 or 1 passes, and 2 is dropped.
					if (message.Version > _supportedMessageVersion)
					{
						_logger.JalviviaWarning($"Received service message of version {message.Version}. Max supported version is {_supportedMessageVersion}");
						return Task.CompletedTask;
					}
					if (message.ContentType != _supportedMessageContentType)
					{
						_logger.JalviviaWarning($"Received service message with content type {message.ContentType}. Supported type is {_supportedMessageContentType}");
						return Task.CompletedTask;
					}

					// Log
					_logger.JalviviaDebug($"Received service message with id {message.Id}"); // Not logging message contents because they can be rather large
					var content = message.Content;
					HandleReceivedMessage(content);
				}
				catch (Exception ex)
				{
					// Parse and handler errors are logged here, so the callback still returns a
					// completed task.
					_logger.JalviviaError(ex, "An error occurred in event handler for service message");
				}
				return Task.CompletedTask;
			},
			NetworkHelper.GetMyIpAddress());
	}

	private void HandleReceivedMessage(string message)
	{
		GatewayLauncherMessage gatewayLauncherMessage;
		try
		{
			// Case-sensitive by default, so only an exact member name such as
			// STOP_GET_GETWAY_LISTENER matches; unrecognised text throws and is only logged.
			gatewayLauncherMessage = Enum.Parse<GatewayLauncherMessage>(message);
		}
		catch (Exception e)
		{
			_logger.JalviviaError(e, "Failed to recognize gateway launcher message");
			return;
		}

		switch (gatewayLauncherMessage)
		{
			case GatewayLauncherMessage.STOP_GET_GETWAY_LISTENER:
				_logger.JalviviaDebug($"{GatewayLauncherMessage.STOP_GET_GETWAY_LISTENER} message received");
				ShouldStopGetGatewayListener = true;
				break;
			// Reached by enum members that have no case, and by numeric strings, which Enum.Parse
			// accepts.
			default:
				_logger.JalviviaWarning($"No handler available for message {gatewayLauncherMessage}");
				break;
		}
	}
}
