/*
 * Persists per-calendar sync state in synergyjoin.calendarsyncstate and per-video-system IP
 * addresses in telvaro.videosystemip, using Dapper. Each method gets a new connection from the
 * factory and disposes it before returning, so no state is held between calls. Calendar ids are
 * lower-cased, in SQL or in C#, before they are stored or compared. Inserting methods upsert on
 * calendarid, so any of them can create a calendar's row. The plain UPDATE methods only change
 * rows that already exist. The pending-sync read returns flagged calendars first, then a random,
 * capped sample of calendars whose last successful sync is older than a cutoff.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class EndpointRepository
    {
        /// <summary>
        /// Source of a fresh connection for every call.
        /// </summary>
        private readonly IDbConnectionFactory dbConnectionFactory;
        /// <summary>
        /// Rewrites SQL text before execution; most methods here pass their query through it.
        /// </summary>
        private readonly DBScriptTransformer dbScriptTransformer;

        public EndpointRepository(IDbConnectionFactory dbConnectionFactory, DBScriptTransformer dbScriptTransformer)
        {
            this.dbConnectionFactory = dbConnectionFactory;
            this.dbScriptTransformer = dbScriptTransformer;
        }

        /// <summary>
        /// On an existing row only the cookie changes, and lastfullsync and pendingfullsync keep
        /// their values; a new row starts with no full sync recorded and not pending. A null
        /// syncCookie throws at the Contains check before any database work.
        /// </summary>
        public void SaveSyncCookie(string syncCookie, string calendarid)
        {
            // We've seen some patterns of Null characters making their way into a sync cookie, which causes the next request to use that sync token to fail.
            // Oddly, the calendar that triggers the failure is not the one that the sync cookie was generated for.
            if (syncCookie.Contains("\0"))
            {
                // The rejected cookie is dropped without an error, so whatever cookie was stored
                // before stays in place for the next sync.
                return;
            }

            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"
                INSERT INTO synergyjoin.calendarsyncstate (calendarid, synccookie, lastfullsync, pendingfullsync)
                VALUES (lower(@calendarid), @synccookie, NULL, false)
                ON CONFLICT (calendarid) DO UPDATE SET synccookie = excluded.synccookie";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { calendarid, synccookie = syncCookie });
            }
        }

        /// <summary>
        /// Also writes lastsuccessfulsync from the caller's start time, on both the insert and the
        /// conflict path. GetCalendarsPendingSync compares that column with its fallback cutoff.
        /// </summary>
        public void SaveSyncCookie(string syncCookie, string calendarid, DateTime syncStartTime)
        {
            // We've seen some patterns of Null characters making their way into a sync cookie, which causes the next request to use that sync token to fail.
            // Oddly, the calendar that triggers the failure is not the one that the sync cookie was generated for.
            if (syncCookie.Contains("\0"))
            {
                return;
            }

            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"
                INSERT INTO synergyjoin.calendarsyncstate (calendarid, synccookie, lastfullsync, pendingfullsync, lastsuccessfulsync)
                VALUES (lower(@calendarid), @synccookie, NULL, false, @syncstarttime)
                ON CONFLICT (calendarid) DO UPDATE SET synccookie = excluded.synccookie, lastsuccessfulsync = excluded.lastsuccessfulsync";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { calendarid, synccookie = syncCookie, syncstarttime = syncStartTime });
            }
        }

        /// <summary>
        /// Writes only the full-sync time on an existing row and keeps its cookie; a new row is
        /// created with a NULL cookie.
        /// </summary>
        public void SaveLastFullSyncTime(DateTime lastFullSyncTime, string calendarid)
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"
                INSERT INTO synergyjoin.calendarsyncstate (calendarid, synccookie, lastfullsync, pendingfullsync)
                VALUES (lower(@calendarid), NULL, @lastfullsync, false)
                ON CONFLICT (calendarid) DO UPDATE SET lastfullsync = excluded.lastfullsync";

                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { lastfullsync = lastFullSyncTime, calendarid });
            }
        }

        /// <summary>
        /// Plain UPDATE: if the calendar has no row yet, nothing is written and no error is raised.
        /// </summary>
        public void SaveCalendarUserId(string calendarUserId, string calendarid)
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"UPDATE synergyjoin.calendarsyncstate SET calendaruserid = @calendarUserId WHERE calendarid = lower(@calendarid)";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { calendarUserId, calendarid });
            }
        }

        /// <summary>
        /// Returns null when no row matches. The argument is lower-cased in SQL, which matches ids
        /// because every insert in this class also stores them lower-cased.
        /// </summary>
        public CalendarSyncState GetCalendarSyncState(string calendarid)
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"SELECT * FROM synergyjoin.calendarsyncstate WHERE calendarid = lower(@calendarid)";
                query = dbScriptTransformer.Transform(query);

                var state = db.QueryFirstOrDefault<CalendarSyncState>(query, new { calendarid });

                return state;
            }
        }

        public List<CalendarSyncState> GetAllCalendarSyncState()
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"SELECT * FROM synergyjoin.calendarsyncstate";
                query = dbScriptTransformer.Transform(query);

                // buffered: true reads every row before the connection is disposed at the end of
                // the using block.
                var state = db.Query<CalendarSyncState>(query, buffered: true).ToList();

                return state;
            }
        }

        public List<string> GetCalendarsPendingFullSync()
        {
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"SELECT calendarid FROM synergyjoin.calendarsyncstate WHERE pendingfullsync = true";
                query = dbScriptTransformer.Transform(query);

                var calendars = db.Query<string>(query, buffered: true).ToList();

                return calendars;
            }
        }

        /// <summary>
        /// Clears the sync cookie for a calendar, forcing a full sync on the next activation
        /// </summary>
        /// <param name="calendarid"></param>
        public void ClearSyncCookie(string calendarid)
        {
            // Also resets pendingfullsync, so the calendar drops out of
            // GetCalendarsPendingFullSync once its cookie is cleared.
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"UPDATE synergyjoin.calendarsyncstate SET synccookie = NULL, pendingfullsync = false WHERE calendarid = lower(@calendarid)";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { calendarid });
            }
        }

        /// <summary>
        /// Batch form of ClearSyncCookie. Ids are lower-cased in C# because ANY compares stored
        /// values directly with the array; for example "Room@X" becomes "room@x". An empty list
        /// updates nothing.
        /// </summary>
        public void ClearSyncCookies(List<string> calendarIds)
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"UPDATE synergyjoin.calendarsyncstate SET synccookie = NULL, pendingfullsync = false WHERE calendarid = ANY(@calendarids)";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { calendarids = calendarIds.Select(x => x.ToLower()).ToList() });
            }
        }

        /// <summary>
        /// Stamps lastchangenotification for each id and creates rows where needed; existing rows
        /// keep their pendingfullsync and cookie. DISTINCT over lower(calendarid) merges ids that
        /// differ only by case. Without it, one statement could hit the same conflict key twice,
        /// which PostgreSQL rejects.
        /// </summary>
        public async Task SetPendingCalendarSync(List<string> calendarids)
        {
            // A using declaration disposes the connection when the method returns, after the
            // awaited execute has finished.
            using var db = dbConnectionFactory.GetDbConnection();

            string query = @"INSERT INTO synergyjoin.calendarsyncstate (calendarid, pendingfullsync, lastchangenotification)
SELECT DISTINCT lower(calendarid), false, now()
FROM unnest(@calendarids::text[]) AS ids(calendarid)
ON CONFLICT (calendarid) DO UPDATE
SET lastchangenotification = excluded.lastchangenotification;";

            await db.ExecuteAsync(query, new { calendarids });
        }

        /// <summary>
        /// Builds the work list from two result sets of one round trip, filtered in memory to
        /// activeCalendarIds. Example: 3 flagged active calendars, plus 10 stale ones of which 6
        /// are active, with a maximum of 4, gives 3 + 4 = 7 rows, flagged ones first.
        /// </summary>
        public List<PendingCalendarSyncState> GetCalendarsPendingSync(DateTime fallbackSyncCutoff, int maxFallbackSyncCalendars, HashSet<string> activeCalendarIds)
        {
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                // The first set takes rows flagged pendingsync or pendingfullsync, or never synced
                // successfully. The second takes unflagged rows older than the cutoff. A NULL
                // lastsuccessfulsync never satisfies "<", so such rows appear only in the first
                // set. timesincenotification is an interval computed by the database.
                string query = @"SELECT *, false as isfallback, now() - lastchangenotification as timesincenotification FROM synergyjoin.calendarsyncstate
WHERE pendingsync = true OR pendingfullsync = true OR lastsuccessfulsync IS NULL;

SELECT *, true as isfallback, now() - lastchangenotification as timesincenotification FROM synergyjoin.calendarsyncstate
WHERE pendingsync IS NOT TRUE AND pendingfullsync IS NOT TRUE AND lastsuccessfulsync < @fallbackSyncCutoff
ORDER BY random();";

                // Use Dapper's QueryMultiple to execute the query and retrieve multiple result sets
                using (var multi = db.QueryMultiple(query, new { fallbackSyncCutoff }))
                {
                    // Read the first result set
                    var firstResultSet = multi.Read<PendingCalendarSyncState>()
                        .Where(x => activeCalendarIds.Contains(x.CalendarId))
                        .ToList();

                    // Read the second result set and takes only the top X number of rows
                    var secondResultSet = multi.Read<PendingCalendarSyncState>()
                        .Where(x => activeCalendarIds.Contains(x.CalendarId))
                        .Take(maxFallbackSyncCalendars);

                    // Take runs after the active filter, so inactive calendars do not use up
                    // fallback slots. ToList enumerates the second reader here, while the
                    // multi-reader and connection are still open.
                    return firstResultSet
                        .Concat(secondResultSet)
                        .ToList(); ;
                }
            }
        }

        /// <summary>
        /// Plain UPDATE: a calendar with no row is not flagged.
        /// </summary>
        public void FlagForFullSync(string calendarid)
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"UPDATE synergyjoin.calendarsyncstate SET pendingfullsync = true WHERE calendarid = lower(@calendarid)";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query, new { calendarid });
            }
        }

        /// <summary>
        /// Flags only calendars that already have a row.
        /// </summary>
        public void FlagAllForFullSync()
        {
            using (IDbConnection db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"UPDATE synergyjoin.calendarsyncstate SET pendingfullsync = true";
                query = dbScriptTransformer.Transform(query);

                db.Execute(query);
            }
        }

        /// <summary>
        /// Get the current IP address from the database
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public string GetVideoSystemIpAddress(EndpointHardware endpoint)
        {
            // If VideoSystemId not present or not tracking IP address changes, return current IP address
            if (string.IsNullOrEmpty(endpoint.VideoSystemId) || !endpoint.TrackIpAddressChanges)
            {
                return endpoint.SystemIPAddress;
            }

            using (var db = dbConnectionFactory.GetDbConnection())
            {
                var sqlQuery = @"
                    SELECT ipaddress FROM telvaro.videosystemip
                    WHERE videosystemid = @videosystemid;";

                // QuerySingleOrDefault gives null when there is no row. The stored address
                // replaces the endpoint's own only when it is non-empty, and it may be a bracketed
                // IPv6 value written by SaveIpAddress.
                var newIpAddress = db.QuerySingleOrDefault<string>(sqlQuery, new { videosystemid = endpoint.VideoSystemId });

                return !string.IsNullOrEmpty(newIpAddress) ? newIpAddress : endpoint.SystemIPAddress;
            }
        }

        /// <summary>
        /// Returns true only when a row was inserted or its address changed. The WHERE on the
        /// conflict branch makes an unchanged address affect zero rows, so false can also mean the
        /// stored value is already current.
        /// </summary>
        public bool SaveIpAddress(string videoSystemId, string ipv4Address, string ipv6Address)
        {
            if (string.IsNullOrEmpty(videoSystemId))
            {
                return false;
            }

            string ipAddress = string.Empty;

            // Prioritize IPv4 if available, otherwise use IPv6. If neither is available, return false
            if (!string.IsNullOrEmpty(ipv4Address))
            {
                ipAddress = ipv4Address;
            }
            else if(!string.IsNullOrEmpty(ipv6Address))
            {
                // In CalendarSync, IPv6 addresses are surrounded by square brackets. Accounting for this here
                ipAddress = $"[{ipv6Address}]";   
            }
            else
            {
                return false;
            }

            using (var db = dbConnectionFactory.GetDbConnection())
            {
                var sqlQuery = @"
                    INSERT INTO telvaro.videosystemip (videosystemid, ipaddress, updated)
                    VALUES (@videosystemid, @ipaddress, now())
                    ON CONFLICT (videosystemid)
                    DO UPDATE
                    SET ipaddress = excluded.ipaddress, updated = excluded.updated WHERE telvaro.videosystemip.ipaddress <> excluded.ipaddress";

                // Execute returns the number of affected rows: 1 on insert or change, 0 when the
                // conflict WHERE filtered the update out.
                return db.Execute(sqlQuery, new { videosystemid = videoSystemId, ipaddress = ipAddress }) > 0;
            }
        }
    }
}
