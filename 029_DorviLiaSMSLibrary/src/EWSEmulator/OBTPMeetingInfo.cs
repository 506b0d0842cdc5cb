/*
 * Holds one meeting's id, subject, organizer name, start and end times each with an integer
 * buffer, and a URI, as plain settable properties.
 */
using System;

namespace DorviLia.SMS.Library.EWSEmulator
{
    public class OBTPMeetingInfo
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string OrganizerName { get; set; }
        public DateTime StartTime { get; set; }
        public int StartTimeBuffer { get; set; }
        public DateTime EndTime { get; set; }
        public int EndTimeBuffer { get; set; }
        public string URI { get; set; }
    }
}
