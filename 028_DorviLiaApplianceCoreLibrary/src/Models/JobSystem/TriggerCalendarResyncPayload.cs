/*
 * Payload for a calendar resync job: a flag for all calendars and a list of specific calendars,
 * which default to false and empty.
 */
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Models.JobSystem
{
    public class TriggerCalendarResyncPayload
    {
        public bool ResyncAllCalendars { get; set; } = false;
        public List<string> CalendarsToResync { get; set; } = new List<string>();
    }
}
