/*
 * Meeting and video conference details tied to one gateway call activity, carried between services
 * as init-only nullable fields.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails
{
    public class CallMeetingDetail
    {
        /// <summary>
        /// CallMeetingDetailsReceiver drops any message whose value here is null or blank.
        /// </summary>
        public string? GatewayCallActivityId { get; init; }
        
        public string? MeetingTypeIdentifier { get; init; }

        public string? MeetingUrl { get; init; }

        public string? MeetingId { get; init; }

        public string? MeetingPassword { get; init; }

        public string? VideoConferenceUri { get; init; }

        public string? VideoConferenceId { get; init; }

        public string? VideoConferencePassword { get; init; }
    }
}
