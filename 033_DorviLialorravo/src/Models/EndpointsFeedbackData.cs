/*
 * Parsed form of one endpoint feedback message; each optional property stays null unless the
 * payload supplies it.
 */
namespace DorviLia.lorravo.Models
{
    public class EndpointsFeedbackData
    {
        public enum FeedbackDataEventType
        {
            Unknown,
            Sensor,
            CallDisconnect,
            CallUnanswered,
            CallConnected,
            MicrophoneMuteChanged,
            DiagnosticsMessage
        }

        /// <summary>
        /// Defaults to Sensor rather than Unknown, so a parsed message whose event type is never
        /// set is treated as sensor feedback.
        /// </summary>
        public FeedbackDataEventType EventType { get; set; } = FeedbackDataEventType.Sensor;
        public string? CallId { get; set; } = null;
        public string? SerialNumber { get; set; } = null;
        public int? PeopleCount { get; set; } = null;
        public string? PeoplePresence { get; set; } = null;
        public string? IPv4Address { get; set; } = null;
        public string? IPv6Address { get; set; } = null;      
        public string? RawEventData { get; set; } = null;

    }
}
