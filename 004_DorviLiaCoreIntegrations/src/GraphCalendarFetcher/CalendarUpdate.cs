/*
 * Carries the outcome of one calendar sync: the calendar name, the sync cookie, the meetings
 * fetched and any error. The object records the time it was constructed as its sync time.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Core.Integrations.GraphCalendarFetcher
{
    public class CalendarUpdate<T>
    {
        public string Calendar { get; set; }
        public string SyncCookie { get; set; }
        public bool SyncCookieExpired { get; set; }
        public List<T> CalendarMeetings { get; set; } = new List<T>();
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// True when either error field is non-empty; a null or empty string in both fields means
        /// no error.
        /// </summary>
        public bool HasError
        {
            get
            {
                return !string.IsNullOrEmpty(ErrorCode) || !string.IsNullOrEmpty(ErrorMessage);
            }
        }
        public DateTimeOffset CalendarSyncTime { get; private set; }

        public CalendarUpdate(string calendar)
        {
            Calendar = calendar;
            // Taken once, in UTC, when the object is built; the private setter keeps it fixed
            // afterwards.
            CalendarSyncTime = DateTimeOffset.UtcNow;
        }
    }
}
