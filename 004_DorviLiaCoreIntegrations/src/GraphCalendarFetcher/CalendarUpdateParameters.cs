/*
 * Names the calendar to sync and the cookie to resume from.
 */
namespace DorviLia.Core.Integrations.GraphCalendarFetcher
{
    public class CalendarUpdateParameters
    {
        public string Calendar { get; set; }
        public string SyncCookie { get; set; }
    }
}
