using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Represents a normalized, provider-neutral snapshot of changes fetched from a calendar system
    /// (e.g. Exchange, Google Calendar) during a single synchronization pass.
    /// <para>
    /// It acts as a low-level data transport object between the calendar provider layer
    /// and higher-level reconciliation logic.
    /// </para>
    /// </summary>
    /// <typeparam name="T">
    /// The provider-specific calendar event type.
    /// <para>
    /// This allows:
    /// <list type="bullet">
    ///     <item><description><c>CalendarUpdate&lt;EmailMessage&gt;</c> for Exchange</description></item>
    ///     <item><description><c>CalendarUpdate&lt;Event&gt;</c> for Google Calendar</description></item>
    ///     <item><description>Future providers to reuse the same structure</description></item>
    /// </list>
    /// </para>
    /// <para>
    /// This is intentionally generic to avoid tightly coupling the SMS engine to
    /// any specific calendar provider SDK.
    /// </para>
    /// </typeparam>
    public class CalendarUpdate<T>
    {
        /// <summary>
        /// Gets or sets the origin/source of this calendar measurement indicating where to call it from.
        /// <para>
        /// This corresponds to the calendar mailbox/calendar configuration, for example:
        /// <br/>
        /// Exchange: SMTP address;Exchange url
        /// </br>
        /// Google Calendar: CalendarId;Delegated Mailbox Address
        /// </para>
        /// </summary>
        public string? CalendarOrigin { get; set; } = null;

        /// <summary>
        /// Gets or sets the synchronization state returned by the provider.
        /// <para>
        /// This is used for incremental synchronization and allows future syncs
        /// to fetch only changes since the previous sync pass.
        /// </para>
        /// <para>
        /// Provider examples:
        /// <list type="bullet">
        ///     <item><description>
        ///         <b>Exchange EWS:</b> SyncState returned from SyncFolderItems
        ///     </description></item>
        ///     <item><description>
        ///         <b>Graph:</b> @odata.deltaLink/deltaToken
        ///     </description></item>
        ///     <item><description>
        ///         <b>Google Calendar:</b> nextSyncToken
        ///     </description></item>
        /// </list>
        /// </para>
        /// <para>
        /// Consumers should later map this into <c>SyncCookie</c>.
        /// </para>
        /// </summary>
        public string? SyncCookie { get; set; } = null;

        /// <summary>
        /// Indicates whether the provided <see cref="SyncCookie"/> has expired.
        /// <para>
        /// When true, the sync cookie should be cleared and a full refresh initiated.
        /// Providers use this to communicate cookie expiration (e.g. Exchange EWS
        /// returns this after ~48 hours of inactivity).
        /// </para>
        /// </summary>
        public bool SyncCookieExpired { get; set; } = false;

        /// <summary>
        /// Indicates whether this update represents the first synchronization pass
        /// for the calendar.
        /// <para>
        /// This is useful when:
        /// <list type="bullet">
        ///     <item><description>Populating baseline datasets</description></item>
        ///     <item><description>Backfilling historical calendar data</description></item>
        ///     <item><description>Performing full reconciliations</description></item>
        /// </list>
        /// </para>
        /// <para>
        /// Can be useful to publish this to an API that is used to warn about a "Full sync in progress"
        /// -- and never trigger meeting status change messages to users, when performing large full syncs that will take many minutes.
        /// </para>
        /// </summary>
        public bool IsInitialSync { get; set; } = false;

        /// <summary>
        /// Gets the raw calendar events returned from the source system prior to
        /// normalization into <see cref="Meetings"/>.
        /// <para>
        /// Keeping these available is useful for:
        /// </para>
        /// <list type="bullet">
        ///     <item><description>Debugging provider mapping issues</description></item>
        ///     <item><description>Persisting raw provider payloads</description></item>
        ///     <item><description>Creating future reprocessing/replay capabilities</description></item>
        /// </list>
        /// </summary>
        public List<T> RawCalendarEvents { get; set; } = new();

        /// <summary>
        /// Gets the normalized <see cref="Meeting"/> records generated from
        /// the provider-specific <see cref="RawCalendarEvents"/>.
        /// <para>
        /// These items represent the canonical SMS meeting model and are the
        /// records intended for persistence and lifecycle processing.
        /// </para>
        /// </summary>
        public List<Meeting> Meetings { get; set; } = new();

        /// <summary>
        /// Gets or sets the error code returned by the provider.
        /// <para>
        /// Populated from the provider error code field (e.g. EWS ErrorCode,
        /// Graph error code). Null or empty means the sync pass succeeded without error.
        /// </para>
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the human-readable error message returned by the provider.
        /// <para>
        /// Populated when the provider response contains a non-OK response or error text.
        /// Both <see cref="ErrorCode"/> and <see cref="ErrorMessage"/> should be checked,
        /// as a provider may supply one, both, or neither. Use <see cref="HasError"/> as
        /// the canonical inline check.
        /// </para>
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Returns true if the provider response contained an error code, an error message,
        /// or both.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorCode) || !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// This is set to true from the Provider itself, if the provider was say throttled, timed-out, whatever else.
        /// <para>
        /// It is then used to skip over the current execution -- rather than throw an exception and cause overload.
        /// </para>
        /// </summary>
        public bool IsThrottled { get; set; } = false;

        /// <summary>
        /// Events that were serialized but could not be added to the response because
        /// the notification capacity reached its configured maximum (e.g. EWS MaxChangesReturned was hit).
        /// MeetingId is always populated. RetryAfterSeconds is 0 when the provider provides no hint.
        /// </summary>
        public List<ThrottledEvent> ThrottledEvents { get; set; } = new();
        /// <summary>
        /// Initializes a new instance of the <see cref="CalendarUpdate{T}"/> class.
        /// </summary>
        /// <param name="calendarOrigin">
        /// The mailbox or calendar source identifier.
        /// <para>
        /// For Exchange this is generally the mailbox SMTP address.
        /// For Google this may be a calendar ID or mailbox identifier.
        /// </para>
        /// </param>
        public CalendarUpdate(string calendarOrigin)
        {
            // Only the origin is set here. Both lists start empty, all flags are false, and
            // SyncCookie, ErrorCode and ErrorMessage are null. So HasError stays false until a
            // provider sets a non-empty code or message. An empty string in either field still
            // counts as no error, because HasError uses IsNullOrEmpty. The constructor takes a
            // non-null origin, but the nullable setter can still clear it later. IsThrottled marks
            // the whole pass as throttled. ThrottledEvents lists individual events left out of the
            // response. Either can be set without the other, so check both.
            CalendarOrigin = calendarOrigin;
        }
    }

    /// <summary>
    /// Captures a calendar event whose serialized notification payload could not be
    /// included in a sync response because the provider capacity limit was reached.
    /// </summary>
    public class ThrottledEvent
    {
        /// <summary>
        /// The provider-assigned event ID. Always populated.
        /// </summary>
        public string MeetingId { get; set; }

        /// <summary>
        /// Suggested wait time in seconds before retrying, as reported by the provider.
        /// 0 means the provider did not supply a hint — use your default backoff.
        /// </summary>
        public int RetryAfterSeconds { get; set; }

        /// <summary>
        /// How many times this event has been skipped during consecutive notification syncs.
        /// Attach before passing to the failure cache so skip count accumulates correctly.
        /// </summary>
        public int RetryCount { get; set; }
    }

    /// <summary>
    /// Input side of a sync pass: the same origin string, plus the cookie saved from an earlier
    /// CalendarUpdate.SyncCookie. Unlike CalendarUpdate, CalendarOrigin here has no constructor or
    /// initializer, so it stays null until the caller assigns it.
    /// </summary>
    public class CalendarUpdateParameters
    {
        /// <summary>
        /// Gets or sets the origin/source of this calendar measurement indicating where to call it from.
        /// <para>
        /// This corresponds to the calendar mailbox/calendar configuration, for example:
        /// <br/>
        /// Exchange: SMTP address;Exchange url
        /// </br>
        /// Google Calendar: CalendarId;Delegated Mailbox Address
        /// </para>
        /// </summary>
        public string CalendarOrigin { get; set; }

        /// <summary>
        /// Gets or sets the synchronization state returned by the provider.
        /// <para>
        /// This is used for incremental synchronization and allows future syncs
        /// to fetch only changes since the previous sync pass.
        /// </para>
        /// <para>
        /// Provider examples:
        /// <list type="bullet">
        ///     <item><description>
        ///         <b>Exchange EWS:</b> SyncState returned from SyncFolderItems
        ///     </description></item>
        ///     <item><description>
        ///         <b>Graph:</b> @odata.deltaLink/deltaToken
        ///     </description></item>
        ///     <item><description>
        ///         <b>Google Calendar:</b> nextSyncToken
        ///     </description></item>
        /// </list>
        /// </para>
        /// <para>
        /// Consumers should later map this into <c>SyncCookie</c>.
        /// </para>
        /// </summary>
        public string? SyncCookie { get; set; } = null;
    }
}
