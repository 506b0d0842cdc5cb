namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;

/// <summary>
/// Receives the heartbeats that ICallHeartbeatPublisher sends on "call_heartbeat".
/// </summary>
public interface ICallHeartbeatReceiver : IConnectMessageReceiver
{
}
