using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library.Models.Core;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.SMS.Library.CalendarIntegration
{
    /// <summary>
    /// Shares information gathered while interpreting a calendar event, such as the appointment unique id, title and body,
    /// the conference URL header that was discovered and the data returned by the calendar API.
    /// </summary>
    public class EventMetaData
    {
        /// <summary>
        /// Starts empty, never null, so entries can be added without a check. Keys are
        /// case-sensitive.
        /// </summary>
        public Dictionary<string, string> headers { get; set; } = new Dictionary<string, string> ();

        public EventMetaData( CalendarOriginEnum calendardorigin)
        {
            Calendarorigin = calendardorigin;
        }
        public CalendarOriginEnum Calendarorigin { get; set; }

        public string AppointmentuniqueId { get; set; }
        public string AppointmentTitle { get; set; }

        public string AppointmentBody { get; set; }

        public BasicmeetingtypePrematched Prematched { get; set; } 

        /// <summary>
        /// When no header was found this is the default pair, with both key and value null.
        /// </summary>
        public KeyValuePair<string, string> Video_URL_header { get; set; }

        public string DataFromCalendarAPI { get; set; }

    }
}
