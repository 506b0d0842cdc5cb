/*
 * Holds one notification record for a forwarded meeting: recipient, type and success.
 */
namespace DorviLia.Appliance.Core.Library.Database
{
    public class ForwardedMeetingNotification
    {
        public int ForwardedMeetingId { get; set; }
        public string NotificationType { get; set; }
        public string Recipient { get; set; }
        public bool Success { get; set; }
    }
}
