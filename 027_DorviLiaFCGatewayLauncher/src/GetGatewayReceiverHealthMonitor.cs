using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.GatewayLauncher;

/// <summary>
/// Monitors the health of the gateway receiver by periodically checking for recent activity and sending heartbeats and restarting the receiver
/// if needed. Owns the logic for when to recreate receivers based on message activity and heartbeats, but not the actual recreation logic
/// (that remains in ContainerGatekeeper).
/// </summary>
public class GetGatewayReceiverHealthMonitor
{
	private readonly GetGatewayReceiverHealthConfig _config;
	private readonly GetGatewayReceiverHealthState _state;
	private readonly IGetGatewayPublisher _getGatewayPublisher;
	private readonly IHostApplicationLifetime _lifetime;
	private readonly ILogger _logger;
	private readonly string _serverZone;

	public GetGatewayReceiverHealthMonitor(
		GetGatewayReceiverHealthConfig config,
		GetGatewayReceiverHealthState state,
		IGetGatewayPublisher getGatewayPublisher,
		IHostApplicationLifetime lifetime,
		ILogger logger,
		string serverZone)
	{
		_config = config;
		_state = state;
		_getGatewayPublisher = getGatewayPublisher;
		_lifetime = lifetime;
		_logger = logger;
		_serverZone = serverZone;
	}

	/// <summary>
	/// Checks the health of the gateway receiver by sending heartbeats if there has been inactivity.
	/// Should be called after each time a message has been sent
	/// </summary>
	public async Task CheckHealth()
	{
		// Check if it's been too long since a message was last received
		var utcNow = DateTime.UtcNow;
		// Measured from the last received message or the last recreate request, since
		// MarkReceiverRecreateRequested resets this timestamp.
		var timeSinceLastMessage = utcNow - _state.LastGetGatewayMessageReceived;

		// if it has been too long since the last message, then the heartbeat might be failing, so this code checks if it's been long enough since the last 
		// heartbeat was sent and sends another one (also re-checking this just before sending the heartbeat)
		if (timeSinceLastMessage > _config.HeartbeatInterval)
		{
			var timeSinceLastHeartbeat = utcNow - _state.LastHeartbeatSent;
			if (timeSinceLastHeartbeat > _config.HeartbeatInterval)
			{
				try
				{
					// Marked before publishing so a failing publish is not retried on every check;
					// the next attempt waits a full HeartbeatInterval.
					_state.MarkHeartbeatSent();
					await _getGatewayPublisher.SendGetGatewayHeartbeat(NetworkHelper.GetHostname(), _serverZone, 5000);
					// A sent heartbeat skips the timeout check for this call. With the defaults of
					// 3 and 10 minutes, the timeout is caught on a later call that sends none.
					return;
				}
				catch (Exception e)
				{
					_logger.JalviviaError(e, "Failed to publish heartbeat");
				}
			}
		}

		// If it's been too long since a message has been sent or received, then the receiver may have stopped receiving messages or the consumer may have been lost, so we should try to recreate it (and if it has been too long since the recreation, then we may need to restart the whole process)
		// if this is the second time that the receiver has not received a message since the recreation, then we should restart the whole process, to help prevent infinite loops of recreating the receiver but 
		// still not being able to receive messages or send heartbeat, with no way to know (except for maybe checking the logs) that the GatewayLauncher process 
		// is not functioning correctly
		if (timeSinceLastMessage > _config.NoReceivedMessagesTimeout)
		{
			// This gives a two-step escalation. The first timeout requests a recreate and clears
			// this flag. If MarkMessageReceived is not called before the next timeout, the process
			// stops, about two timeouts (20 minutes by default) after the last message.
			if (!_state.ReceivedMessageSinceLastRecreate) // if no message has been received since the receiver was last recreated, then assume that the message receive may be broken, so shut down the whole process
			{
				_logger.JalviviaWarning($"Have not received any gateway requests or heartbeats in {_config.NoReceivedMessagesTimeout.TotalSeconds} seconds, after having recreated the receiver. Will shutdown...");
				// This only requests host shutdown; CheckHealth still returns normally.
				_lifetime.StopApplication();
			}
			else // If a message has been received since the last recreation, then recreate the receiver, but don't shut down yet
			{
				// This only sets the flag and resets the timers. Acting on RecreateRequested is
				// left to the code that reads it.
				_state.MarkReceiverRecreateRequested();
				_logger.JalviviaWarning($"Will recreate listener. Reason: " +
									  $"Have not received any gateway requests or heartbeats in {_config.NoReceivedMessagesTimeout.TotalSeconds} seconds");
			}
		}
	}
}
