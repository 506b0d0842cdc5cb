/*
 * Tracks the lifecycle of room-unbooking candidates, keyed by calendar id and scheduled meeting
 * id. A candidate is inserted either as a pending unbook with a fresh reject token, or already
 * aborted by presence. The two list queries split pending rows by rejectdeadline. Rows with no
 * deadline are due for notification. Rows whose deadline has passed, and which were not rejected,
 * aborted, marked no-show or already unbooked, are due for unbooking. State changes are written
 * back through UpdateRoomCandidate or, for a rejection by token, through SetRejected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class UnbookRoomRepository
    {
        public void CreateUnbookRoomCandidate(IDbConnection db, string calendarId, string scheduledMeetingId)
        {
            // The columns isnoshow, rejectdeadline and the timestamps not listed here take their
            // values from the table definition. If isnoshow were NULL, both list queries, which
            // test isnoshow = false, would never return the row.
            var dbQuery = """

                                INSERT INTO synergyjoin.UnbookRoomCandidates
                                (
                                    calendarid,
                                    scheduledmeetingid,
                                    isunbookroomcandidate,
                                    isunbookroomcandidatetime,
                                    isorganizernotified,
                                    rejecttoken,
                                    isrejected,
                                    isabortedbypresence,
                                    isunbooked,
                                    created,
                                    updated
                                )
                                VALUES(@calendarid, @scheduledmeetingid, true, now(), false, @rejecttoken, false, false, false, now(), now())
                          """;

            // A new random GUID per insert gives each candidate its own reject token.
            // GetUnbookRoomCandidateByRejectToken and SetRejected look rows up by this token.
            db.Execute(dbQuery, new { calendarid = calendarId, scheduledmeetingid = scheduledMeetingId, rejecttoken = Guid.NewGuid().ToString() });
        }

        /// <summary>
        /// Because isabortedbypresence is true from the start, this row never appears in the
        /// notification or unbooking lists. It still makes HasUnbookCandidate return true for the
        /// pair.
        /// </summary>
        public void CreateUnbookRoomCandidateAbortedByPresence(IDbConnection db, string calendarId, string scheduledMeetingId)
        {
            var dbQuery = """

                                INSERT INTO synergyjoin.UnbookRoomCandidates
                                (
                                    calendarid,
                                    scheduledmeetingid,
                                    isorganizernotified,
                                    rejecttoken,
                                    isrejected,
                                    isabortedbypresence,
                                    isabortedbypresencetime,
                                    isunbooked,
                                    created,
                                    updated
                                )
                                VALUES(@calendarid, @scheduledmeetingid, false, @rejecttoken, false, true, now(), false, now(), now())
                          """;

            db.Execute(dbQuery, new { calendarid = calendarId, scheduledmeetingid = scheduledMeetingId, rejecttoken = Guid.NewGuid().ToString() });
        }


        /// <summary>
        /// Returns true when at least one row exists for the pair. Nothing here stops both create
        /// methods from inserting rows for the same pair.
        /// </summary>
        public bool HasUnbookCandidate(IDbConnection db, string calendarId, string scheduledMeetingId)
        {
            var dbQuery = """

                                SELECT 1 FROM synergyjoin.UnbookRoomCandidates
                                WHERE calendarid = @calendarid AND scheduledmeetingid = @scheduledmeetingid
                          """;

            return db.QueryFirstOrDefault(dbQuery, new { calendarid = calendarId, scheduledmeetingid = scheduledMeetingId }) != null;
        }

        /// <summary>
        /// Returns null when no row matches. With several rows for the pair, there is no ORDER BY,
        /// so which row comes back is not defined.
        /// </summary>
        public UnbookRoomCandidate GetUnbookRoomCandidate(IDbConnection db, string calendarId, string scheduledMeetingId)
        {
            var dbQuery = """

                                SELECT * FROM synergyjoin.UnbookRoomCandidates
                                WHERE calendarid = @calendarid AND scheduledmeetingid = @scheduledmeetingid
                          """;

            return db.QueryFirstOrDefault<UnbookRoomCandidate>(dbQuery, new { calendarid = calendarId, scheduledmeetingid = scheduledMeetingId });
        }

        /// <summary>
        /// Returns null when the token matches no row.
        /// </summary>
        public virtual UnbookRoomCandidate GetUnbookRoomCandidateByRejectToken(IDbConnection db, string rejectToken)
        {
            var dbQuery = """                                                           

                                SELECT * FROM synergyjoin.UnbookRoomCandidates
                                WHERE rejecttoken = @rejectToken
                          """;

            return db.QueryFirstOrDefault<UnbookRoomCandidate>(dbQuery, new { rejectToken = rejectToken });
        }

        public List<UnbookRoomCandidate> GetCandidatesDueForNotification(IDbConnection db)
        {
            // A row drops out of this list once it is marked notified, gets a rejectdeadline, or
            // is rejected, aborted or marked no-show.
            var dbQuery = """

                                SELECT * FROM synergyjoin.UnbookRoomCandidates WHERE isorganizernotified = false AND isrejected = false AND rejectdeadline IS NULL AND isabortedbypresence = false AND isnoshow = false
                          """;

            return db.Query<UnbookRoomCandidate>(dbQuery, buffered: true).ToList();
        }

        public List<UnbookRoomCandidate> GetCandidatesDueForUnbooking(IDbConnection db)
        {
            // The deadline must be strictly earlier than the database clock. For example, with a
            // deadline of 10:00, the row is first returned at a query run after 10:00, provided
            // none of the stop flags is set.
            var dbQuery = """

                                SELECT * FROM synergyjoin.UnbookRoomCandidates 
                                WHERE isrejected = false 
                                AND isunbooked = false 
                                AND isnoshow = false
                                AND isabortedbypresence = false
                                AND rejectdeadline IS NOT NULL 
                                AND rejectdeadline < now()
                          """;

            return db.Query<UnbookRoomCandidate>(dbQuery, buffered: true).ToList();
        }

        /// <summary>
        /// The guards make a second call with the same token update nothing and return false. It
        /// also returns false for an unknown token and for a candidate that is already unbooked, so
        /// true means this call did the rejection.
        /// </summary>
        public virtual bool SetRejected(IDbConnection db, string rejectToken)
        {
            var dbQuery = """

                                UPDATE synergyjoin.UnbookRoomCandidates SET isrejected = true, rejecttime = now() WHERE rejecttoken = @rejecttoken AND isrejected = false AND isunbooked = false
                          """;

            var result = db.Execute(dbQuery, new { rejecttoken = rejectToken });
            return (result != 0);
        }

        public void UpdateRoomCandidate(IDbConnection db, UnbookRoomCandidate candidate)
        {
            var dbQuery = """

                                UPDATE synergyjoin.UnbookRoomCandidates
                                SET 
                                isorganizernotified = @isorganizernotified,
                                organizernotifiedtime = @organizernotifiedtime,
                                rejecttime = @rejecttime,
                                rejectdeadline = @rejectdeadline,
                                rejecttoken = @rejecttoken,
                                isrejected = @isrejected,
                                isabortedbypresence = @isabortedbypresence,
                                isabortedbypresencetime = @isabortedbypresencetime,
                                isnoshow = @isnoshow,
                                noshowtime = @noshowtime,
                                isunbooked = @isunbooked,
                                unbookedtime = @unbookedtime,
                                updated = now()
                                WHERE calendarid = @calendarid AND scheduledmeetingid = @scheduledmeetingid
                          """;

            db.Execute(dbQuery, candidate);
        }

        /// <summary>
        /// Removes every row for the candidate's calendar and meeting pair, not only the one that
        /// was passed in.
        /// </summary>
        public void DeleteUnbookRoomCandidate(IDbConnection db, UnbookRoomCandidate candidate)
        {
            var dbQuery = """

                                DELETE FROM synergyjoin.UnbookRoomCandidates
                                WHERE calendarid = @calendarid AND scheduledmeetingid = @scheduledmeetingid
                          """;
            db.Execute(dbQuery, new { calendarid = candidate.CalendarId, scheduledmeetingid = candidate.ScheduledMeetingId });
        }
    }

    /// <summary>
    /// The properties mirror the UnbookRoomCandidates columns, which Dapper fills by name.
    /// </summary>
    public class UnbookRoomCandidate
    {
        public string CalendarId { get; set; }
        public string ScheduledMeetingId { get; set; }
        public bool IsUnbookRoomCandidate { get; set; }
        public DateTime? IsUnbookRoomCandidateTime { get; set; }
        public bool IsOrganizerNotified { get; set; }
        public DateTime? OrganizerNotifiedTime { get; set; }
        public DateTime? RejectDeadline { get; set; }
        public DateTime? RejectTime { get; set; }
        public string RejectToken { get; set; }
        public bool IsRejected { get; set; }
        public bool IsAbortedByPresence { get; set; }
        public DateTime? IsAbortedByPresenceTime { get; set; }
        public bool IsNoShow { get; set; }
        public DateTime? NoShowTime { get; set; }
        public bool IsUnbooked { get; set; }
        public DateTime? UnbookedTime { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
    }
}
