/*
 * Collects the results of a meeting update pass: changed and cancelled scheduled meetings,
 * unsupported source meetings, and endpoints to force-update. Each list starts empty.
 */
using System.Collections.Generic;

namespace DorviLia.SMS.Library.Models
{
    public class UpdatedMeetingResponse
    {
        public List<ScheduledMeeting> updatedMeetings = new List<ScheduledMeeting>();

        public List<Meeting> nonSupportedMeetings = new List<Meeting>();

        public List<Endpoint> forceUpdateEndpoints = new List<Endpoint>();

        public List<ScheduledMeeting> cancelledMeetings = new List<ScheduledMeeting>();
    }
}
