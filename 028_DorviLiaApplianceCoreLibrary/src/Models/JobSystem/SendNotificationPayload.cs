/*
 * Payload for a notification job, pairing a notification type with the message text.
 */
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Appliance.Core.Library.Models.JobSystem;

namespace DorviLia.Appliance.Core.Library.Models.JobSystem
{
    public class SendNotificationPayload
    {
        public NotificationTypes NotificationType { get; set; }

        public string Message { get; set; }
    }
}
