/*
 * One call event message: the call it belongs to, which event it is, optional content, and its
 * time in Unix milliseconds.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent
{
    public class CallEvent
    {
        public const string CallEventIdGetGatewayCompleted = "RM_get_gateway_completed";
        public string CallId { get; set; }
        public string CallEventId { get; set; }
        public string Content { get; set; }
        public long Timestamp { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
