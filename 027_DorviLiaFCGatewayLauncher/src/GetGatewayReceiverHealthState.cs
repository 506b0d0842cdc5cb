namespace DorviLia.FC.GatewayLauncher;

/// <summary>
/// Holds the "session" state of the gateway receiver, such as when the last message was received, when the last heartbeat was sent, and whether a recreation has been requested.
/// This is separate from the GatewayLauncher.Config, which is the static, immutable configuration. 
/// This state changes throughout the lifetime of the GatewayLauncher process
/// This is read and written by the method that subscribes (starts listening for messages or heartbeats) and the health monitor,
/// which also re-subscribes in certain circumstances
/// </summary>
public class GetGatewayReceiverHealthState
{
	/// <summary>
	/// Nothing here clears this flag; whoever acts on the request must reset it.
	/// </summary>
	public bool RecreateRequested { get; set; }
	/// <summary>
	/// Starts true, so the first timeout after startup recreates the receiver instead of shutting
	/// down.
	/// </summary>
	public bool ReceivedMessageSinceLastRecreate { get; set; } = true;
	public DateTime LastConsumerRegisteredTime { get; set; } = DateTime.UtcNow;
	public DateTime LastGetGatewayMessageReceived { get; set; } = DateTime.UtcNow;
	public DateTime LastHeartbeatSent { get; set; } = DateTime.UtcNow;

	public void MarkMessageReceived()
	{
		LastGetGatewayMessageReceived = DateTime.UtcNow;
		ReceivedMessageSinceLastRecreate = true;
	}

	public void MarkHeartbeatSent()
	{
		LastHeartbeatSent = DateTime.UtcNow;
	}

	public void MarkReceiverRecreateRequested()
	{
		var now = DateTime.UtcNow;
		RecreateRequested = true;
		ReceivedMessageSinceLastRecreate = false;
		// Resetting both timestamps gives the recreated receiver a full NoReceivedMessagesTimeout
		// and delays the next heartbeat by a full interval.
		LastGetGatewayMessageReceived = now;
		LastHeartbeatSent = now;
	}

	public void MarkConsumerRegistered()
	{
		LastConsumerRegisteredTime = DateTime.UtcNow;
	}
}
