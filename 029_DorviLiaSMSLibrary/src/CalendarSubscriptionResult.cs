using Google.Apis.Calendar.v3.Data;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Outcome of one attempt to subscribe to a calendar. Channel is a Google Calendar API channel.
    /// </summary>
    public class CalendarSubscriptionResult
    {
        /// <summary>
        /// The ID that uniquely identifies this subscription.
        /// </summary>
        public string SubscriptionId {  get; set; }
        /// <summary>
        /// The email.address.com format id indicating which calendar that is being subscribed to.
        /// </summary>
        public string CalendarId { get; set; }

        public Channel Channel { get; set; } // the channel that has the watch request

        /// <summary>
        /// Error's are returned from the attemp to create the subscription.
        /// </summary>
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
        public bool IsThrottled { get; set; }
    }
}
