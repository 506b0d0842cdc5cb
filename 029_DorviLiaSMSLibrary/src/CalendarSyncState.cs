using System;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Sync bookkeeping for one calendar, including the cookie used to fetch only changes since the
    /// last sync.
    /// </summary>
    public class CalendarSyncState
    {
        /// <summary>The calendar id</summary>
        public string CalendarId { get; set; }
        /// <summary>A cookie which allows to get changes from last sync</summary>
        public string SyncCookie { get; set; }
        /// <summary>The last full sync time</summary>
        public DateTime LastFullSync { get; set; }
        /// <summary>True if there was a change notification without sync</summary>
        public bool PendingFullSync { get; set; }
        /// <summary>Time of the last successful notification</summary>
        public DateTime LastChangeNotification { get; set; }
        /// <summary>Time of the last successful sync</summary>
        public DateTime LastSuccessfulSync { get; set; }
        /// <summary>The calendar user id</summary>
        public string CalendarUserId { get; set; }
    }

    /// <summary>
    /// A sync state waiting to be processed, with whether it is a fallback and how long since the
    /// notification arrived.
    /// </summary>
    public class PendingCalendarSyncState : CalendarSyncState
    {
        /// <summary>True if this is a fallback full sync</summary>
        public bool IsFallback { get; set; }
        /// <summary>Time since the notification was received</summary>
        public TimeSpan TimeSinceNotification { get; set; }
    }
}
