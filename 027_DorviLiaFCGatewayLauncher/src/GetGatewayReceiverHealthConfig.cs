/*
 * Health monitor thresholds; HeartbeatInterval gates both the inactivity check and how often
 * heartbeats are resent.
 */
namespace DorviLia.FC.GatewayLauncher;

public class GetGatewayReceiverHealthConfig
{
	public TimeSpan MaxConsumerDownTime { get; set; } = TimeSpan.FromMinutes(1);
	public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(3);
	public TimeSpan NoReceivedMessagesTimeout { get; set; } = TimeSpan.FromMinutes(10);
}
