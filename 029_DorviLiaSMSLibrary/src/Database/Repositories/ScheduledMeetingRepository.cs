/*
 * Keeps scheduled meetings as JSON documents in a PostgreSQL table and runs the queries over them,
 * with start and end times, id, participant emails and unique ids, native id and two flags copied
 * into columns so they can be filtered without parsing the JSON. Every read selects content, hash
 * and created into HashedContent and passes it to Deserialize, which copies the stored hash and
 * creation time onto the object. Most reads then also load the linked core meeting, one lookup per
 * row. Every write first strips some characters and, when running in the cloud, the invite body,
 * then stores the JSON with a SHA-384 hash of it; that hash is the version token for optimistic
 * concurrency in TryUpsert and TryMergeUpsert. Rows with an empty location are the live set;
 * Delete can first copy a row into the archive table, and DeleteOldArchivedData later purges that
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models.APIMeeting;
using DorviLia.Database.Backend;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Profiling;
using StackExchange.Profiling;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class ScheduledMeetingRepository
    {
        private readonly ILogger<ScheduledMeetingRepository> _logger;
        private const bool upsertDebugLogging = false;
        private readonly ApplicationSettings applicationSettings;
        private readonly CoreMeetingRepository coreMeetingRepository;
        private readonly IMeetingProfilers _meetingProfilers;
        /// <summary>
        /// Decides in RemoveInviteBodyIfCloud whether the invite body is dropped before every
        /// write.
        /// </summary>
        private readonly ISuiteCloudHelper _suiteCloudHelper;
        /// <summary>
        /// Wraps each core meeting lookup in a named profiling step.
        /// </summary>
        private readonly IMiniProfiler _joinMiniProfiler;

        public ScheduledMeetingRepository(ILogger<ScheduledMeetingRepository> logger, ApplicationSettings applicationSettings, IMeetingMatcherQueryFactory meetingQueryFactory, IDbConnectionFactory dbConnectionFactory, DBScriptTransformer dbScriptTransformer,
            CoreMeetingRepository coreMeetingRepository, IMiniProfiler joinMiniProfiler, IMeetingProfilers meetingProfilers, ISuiteCloudHelper suiteCloudHelper)
        {
            _logger = logger;
            this.applicationSettings = applicationSettings;
            this.MeetingQueryFactory = meetingQueryFactory;
            this.DbConnectionFactory = dbConnectionFactory;
            this.DbScriptTransformer = dbScriptTransformer;
            this.coreMeetingRepository = coreMeetingRepository;
            _joinMiniProfiler = joinMiniProfiler;
            _meetingProfilers = meetingProfilers;
            _suiteCloudHelper = suiteCloudHelper;

            // MiniProfiler.Configure sets the library's static default options, so it runs again
            // each time an instance is built and touches every profiler in the process.
            MiniProfiler.Configure(new MiniProfilerOptions());
            _meetingProfilers = meetingProfilers;
        }

        /// <summary>
        /// Supplies the SQL condition fragments and parameter objects used by the GetMatching
        /// methods.
        /// </summary>
        private IMeetingMatcherQueryFactory MeetingQueryFactory { get; }
        private IDbConnectionFactory DbConnectionFactory { get; }
        private DBScriptTransformer DbScriptTransformer { get; }

        /// <summary>
        /// Three code points that RemoveBadCharactersForSqlAscii deletes from invite bodies before
        /// the JSON is serialized and hashed.
        /// </summary>
        private readonly string[] _badCharsForSqlAscii =
        {
            char.ConvertFromUtf32(0x85),
            char.ConvertFromUtf32(0x2028),
            char.ConvertFromUtf32(0x2029)
        };

        #region ScheduledMeeting

        /// <summary>
        /// Row shape for every SELECT here; Dapper maps the content, hash and created columns onto
        /// these properties by name, and any extra selected column is left unmapped.
        /// </summary>
        private class HashedContent
        {
            public string Content { get; set; }

            public string Hash { get; set; }

            public DateTime Created { get; set; }
        }

        /// <summary>
        /// Builds the meeting from the JSON text, then overwrites Hash and Created with the column
        /// values, so the hash used for concurrency checks is always the one stored in the row.
        /// SyncParticipantDialInfoWithConfig runs last, on the fully populated object.
        /// </summary>
        private ScheduledMeeting Deserialize(HashedContent json)
        {
            var scheduledMeeting = JsonConvert.DeserializeObject<ScheduledMeeting>(json.Content);
            scheduledMeeting.Hash = json.Hash;
            scheduledMeeting.Created = json.Created;
            scheduledMeeting.SyncParticipantDialInfoWithConfig(applicationSettings);

            return scheduledMeeting;
        }

        /// <summary>
        /// Deserializes, then fills CoreMeeting by looking up the core meeting whose external
        /// identifier "JoinScheduledMeetingId" equals this meeting's Id. List methods call this
        /// once per row, so a result of N meetings costs N extra lookups.
        /// </summary>
        private ScheduledMeeting DeserializeAndLoadCoreMeeting(HashedContent json)
        {
            using (_joinMiniProfiler.Step("DeserializeAndLoadCoreMeeting")) {
                var scheduledMeeting = Deserialize(json);
                scheduledMeeting.CoreMeeting = coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", scheduledMeeting.Id.ToString());
                return scheduledMeeting;
            }
        }

        /// <summary>
        /// Async twin of DeserializeAndLoadCoreMeeting; keep the two identical in behaviour when
        /// changing either.
        /// </summary>
        private async Task<ScheduledMeeting> DeserializeAndLoadCoreMeetingAsync(HashedContent json)
        {
            using (_joinMiniProfiler.Step("DeserializeAndLoadCoreMeetingAsync")) {
                var scheduledMeeting = Deserialize(json);
                scheduledMeeting.CoreMeeting = await coreMeetingRepository.GetMeeting_byExternalIdentifierAsync("JoinScheduledMeetingId", scheduledMeeting.Id.ToString());
                return scheduledMeeting;
            }
        }

        /// <summary>
        /// Looks up one live meeting by the Id stored inside the JSON, using the caller's open
        /// connection; returns null when no row matches.
        /// </summary>
        public ScheduledMeeting Get(IDbConnection db, string id)
        {
            // content->>'Id' returns text, so the match only succeeds when id is written the same
            // way the serialized Id is.
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND content->>'Id' = @id";

            query = DbScriptTransformer.Transform(query);
            var item = db.QueryFirstOrDefault<HashedContent>(query, new {id});

            if (item == null)
                return null;

            var scheduledMeeting = DeserializeAndLoadCoreMeeting(item);

            return scheduledMeeting;
        }

        /// <summary>
        /// Opens and disposes its own connection; use the other overload to share a connection with
        /// other calls.
        /// </summary>
        public ScheduledMeeting Get(string id)
        {
            using (var db = DbConnectionFactory.GetDbConnection())
                return Get(db, id);
        }

        /// <summary>
        /// Same lookup as Get but awaits both the query and the core meeting load; its SQL is a
        /// copy of Get's and must be changed with it.
        /// </summary>
        public async Task<ScheduledMeeting> GetAsync(string id)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND content->>'Id' = @id";

                query = DbScriptTransformer.Transform(query);
                var item = await db.QueryFirstOrDefaultAsync<HashedContent>(query, new {id});

                if (item == null)
                    return null;
                var scheduledMeeting = await DeserializeAndLoadCoreMeetingAsync(item);

                return scheduledMeeting;
            }
        }

        /// <summary>
        /// Loads every live meeting with its core meeting. buffered: true reads all rows into
        /// memory first, so the reader is finished before the per-row core meeting lookups start.
        /// </summary>
        public List<ScheduledMeeting> GetAll()
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query, buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Counts only live rows; archived rows sit in another table and are never counted.
        /// </summary>
        public int GetCount()
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                    SELECT COUNT(*)
                    FROM synergyjoin.legacydbstructure
                    WHERE location = ''";

                query = DbScriptTransformer.Transform(query);
                var count = db.QuerySingle<int>(query);

                return count;
            }
        }

        /// <summary>
        /// Returns live meetings whose end time column is strictly before the threshold; a meeting
        /// ending exactly at the threshold is left out.
        /// </summary>
        public List<ScheduledMeeting> GetEndedMeetings(DateTime endTimeThreshold)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND endtime < @endTimeThreshold";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        new {endTimeThreshold},
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Finds live meetings that overlap a time window and still need a VMR: not provisioned,
        /// not marked do-not-provision and not already in progress.
        /// </summary>
        public List<ScheduledMeeting> GetMeetingsDueForProvisioning(DateTime startTimeThreshold, DateTime endTimeThreshold)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                // The range is built with endTimeThreshold as its lower bound and
                // startTimeThreshold as its upper, so callers must pass endTimeThreshold no later
                // than startTimeThreshold, since PostgreSQL rejects a range whose lower bound is
                // above its upper. If any of the three flags is missing from the JSON, the cast
                // yields NULL, the comparison is not true, and the row is skipped.
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND TSTZRANGE(@endTimeThreshold, @startTimeThreshold) && TSTZRANGE(starttime, endtime)
                AND (content->>'VMRProvisioned')::boolean = false
                AND (content->>'DoNotProvisionVMR')::boolean = false
                AND (content->>'VMRProvisioningInProgress')::boolean = false";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        new {startTimeThreshold, endTimeThreshold},
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns live meetings that ended before the threshold, were provisioned and are not yet
        /// deprovisioned, i.e. the counterpart of GetMeetingsDueForProvisioning.
        /// </summary>
        public List<ScheduledMeeting> GetMeetingsDueForUnprovisioning(DateTime endTimeThreshold)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND endtime < @endTimeThreshold
                AND (content->>'VMRProvisioned')::boolean = true
                AND (content->>'VMRDeProvisioned')::boolean = false";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        new {endTimeThreshold},
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Uses plain Deserialize, so CoreMeeting is not loaded on these results.
        /// </summary>
        public List<ScheduledMeeting> GetMeetingsWithProvisionedVmr()
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND (content->>'VMRProvisioned')::boolean = true";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query, buffered: true)
                    .Select(Deserialize)
                    .ToList();
            }
        }

        /// <summary>
        /// Reads the calendar origin of one arbitrary live meeting, as there is no ORDER BY, so the
        /// answer is only meaningful when all stored meetings share one origin. Returns null when
        /// no live row exists.
        /// </summary>
        public CalendarOriginType? GetCalendarTypeForExistingMeetings()
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                    SELECT content, hash, created
                    FROM synergyjoin.legacydbstructure
                    WHERE location = ''
                    LIMIT 1";

                query = DbScriptTransformer.Transform(query);
                var meetingJson = db.QueryFirstOrDefault<HashedContent>(query);
                if (meetingJson == null)
                    return null;

                return Deserialize(meetingJson).meeting.CalendarOrigin;
            }
        }

        /// <summary>
        /// Filters on the usesgateway column that every upsert copies from UsesGateway; CoreMeeting
        /// is not loaded.
        /// </summary>
        public List<ScheduledMeeting> GetGatewayDependentMeetings()
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                        SELECT content, hash, created
                        FROM synergyjoin.legacydbstructure
                        WHERE usesgateway = true AND location = '';
                    ";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        buffered: true)
                    .Select(x => Deserialize(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Finds gateway meetings with at least one participant that needs a gateway but has none
        /// assigned. Expanding the participants array gives one row per participant, so DISTINCT
        /// folds a meeting back to one row when several participants qualify.
        /// </summary>
        public List<ScheduledMeeting> GetGatewayDependentMeetingsWithoutGateway()
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                        SELECT DISTINCT content, hash, created
                        FROM synergyjoin.legacydbstructure,
                        jsonb_array_elements(content->'participants') participants
                        WHERE location = ''
                        AND (participants->>'NeedsGateway')::bool = true
                        AND participants->>'GatewayId' IS NULL
                        AND usesgateway = true
                    ";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }
        /// <summary>
        /// Returns gateway meetings whose LastSyncGen lies in the half-open window above
        /// lastCheckSyncGeneration up to lastSyncGeneration; e.g. 4 and 7 select generations 5, 6
        /// and 7.
        /// </summary>
        public List<ScheduledMeeting> GetModifiedGatewayDependentMeetings(int lastCheckSyncGeneration, int lastSyncGeneration)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                // The participant expansion adds no filter here; DISTINCT removes the duplicate
                // rows it creates, and a meeting whose participants array is empty yields no row
                // and is not returned.
                var query = @"
                        SELECT DISTINCT content, hash, created
                        FROM synergyjoin.legacydbstructure,
                        jsonb_array_elements(content->'participants') participants
                        WHERE location = ''
                        AND usesgateway = true
                        AND (content->'LastSyncGen')::int > @lastCheckSyncGeneration
                        AND (content->'LastSyncGen')::int <= @lastSyncGeneration
                ";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        new { lastCheckSyncGeneration = lastCheckSyncGeneration, lastSyncGeneration = lastSyncGeneration },
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }


        /// <summary>
        /// Opens its own connection and delegates to the overload below.
        /// </summary>
        public List<ScheduledMeeting> FindByCleanGlobalObjectId(string cleanGlobalObjectId)
        {
            using (var db = DbConnectionFactory.GetDbConnection())
                return FindByCleanGlobalObjectId(db, cleanGlobalObjectId);
        }

        /// <summary>
        /// Matches the cleanGlobalObjectId inside the nested meeting object; several live rows can
        /// share it, so a list is returned.
        /// </summary>
        public List<ScheduledMeeting> FindByCleanGlobalObjectId(IDbConnection db, string cleanGlobalObjectId)
        {
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId";

            query = DbScriptTransformer.Transform(query);
            return db.Query<HashedContent>(query, new {cleanGlobalObjectId}, buffered: true)
                .Select(x => DeserializeAndLoadCoreMeeting(x))
                .ToList();
        }

        /// <summary>
        /// Finds meetings that have the given email among their participants and overlap the next
        /// 24 hours from the database clock. Both sides pass through synergyjoin.lowercase_array
        /// before the array containment test; participantemails is selected so it sits in the
        /// DISTINCT list and is not mapped.
        /// </summary>
        public List<ScheduledMeeting> FindOngoingAndNext24HrsMeetingsByEmail(string email)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query =
                    @"SELECT DISTINCT content, hash, created, participantemails
              FROM synergyjoin.legacydbstructure as legacy
              WHERE synergyjoin.lowercase_array(legacy.participantemails) @> synergyjoin.lowercase_array(array[@email])
              AND TSTZRANGE(now(), now() + INTERVAL '1 day') && TSTZRANGE(starttime, endtime)";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query, new {email}, buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns live meetings overlapping the next 24 hours whose LastSyncGen is at most
        /// lastSyncGeneration. Passing getCoreMeeting false skips the per-row core meeting lookup.
        /// </summary>
        public List<ScheduledMeeting> FindMeetingsNext24Hrs(int lastSyncGeneration, bool getCoreMeeting = true)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND TSTZRANGE(now(), now() + INTERVAL '1 day') && TSTZRANGE(starttime, endtime)
                AND (content->'LastSyncGen')::int <= @lastSyncGeneration";

                query = DbScriptTransformer.Transform(query);
                var queryResult = db.Query<HashedContent>(query,
                    new {lastSyncGeneration = lastSyncGeneration},
                    buffered: true);

                if (getCoreMeeting)
                    return queryResult.Select(x => DeserializeAndLoadCoreMeeting(x)).ToList();

                return queryResult.Select(x => Deserialize(x)).ToList();
            }
        }

        /// <summary>
        /// Returns live meetings not yet checked for incompatibility, using the column that every
        /// upsert copies from IncompatibilityChecked, up to the given sync generation.
        /// </summary>
        public List<ScheduledMeeting> FindMeetingsIncompatibleNotChecked(int lastSyncGeneration)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE incompatibilitychecked = false
                AND location = ''
                AND (content->'LastSyncGen')::int <= @lastSyncGeneration";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        new {lastSyncGeneration = lastSyncGeneration},
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Has no lower bound on time: any live meeting ending before now plus one day matches,
        /// including ones that ended long ago, as long as LastSyncGen is at most the given
        /// generation.
        /// </summary>
        public List<ScheduledMeeting> FindMeetingsNext24HrsForDialOutThread(int lastSyncGeneration)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND endtime < now() + interval '1 day'
                AND (content->'LastSyncGen')::int <= @lastSyncGeneration";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        new {lastSyncGeneration = lastSyncGeneration},
                        buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Finds a live meeting either by a participant unique id or by its native id, using the
        /// caller's connection; with several matches the first row returned by the database wins,
        /// and no match gives null.
        /// </summary>
        public ScheduledMeeting GetByParticipantUniqueId(IDbConnection db, string uniqueId)
        {
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND (
                    participantuniqueids @> @uniqueId
                    OR
                    nativeid = @nativeid
                )";

            query = DbScriptTransformer.Transform(query);
            // uniqueId is wrapped in a one-element array because @> tests array containment
            // against the participantuniqueids column; the same string is also bound as nativeid.
            var item = db.QueryFirstOrDefault<HashedContent>(query, new {uniqueId = new[] {uniqueId}, nativeid = uniqueId});

            if (item == null)
                return null;

            return DeserializeAndLoadCoreMeeting(item);
        }
        #endregion

        #region FindNextMeetingWithSameUri, FindNextMeetingWithSameParticipant, GetMinutesUntilNextMeeting
        /// <summary>
        /// Returns the earliest other live meeting using the same URI that starts at or after
        /// endtime, or null. The Id comparison keeps the meeting itself out of the result.
        /// </summary>
        public ScheduledMeeting FindNextMeetingWithSameUri(string uri, DateTime endtime, string meetingId)
        {
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND content->>'URI' = @uri
                AND content->>'Id' <> @meetingid
                AND starttime >= @endtime
                ORDER BY starttime ASC
                LIMIT 1";

            query = DbScriptTransformer.Transform(query);
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var item = db.QueryFirstOrDefault<HashedContent>(query, new {uri, meetingid = meetingId, endtime});
                return item != null ? DeserializeAndLoadCoreMeeting(item) : null;
            }
        }

        /// <summary>
        /// Returns the earliest other live meeting that has any of the given emails as a
        /// participant and starts at or after endtime. The email match is an exact text comparison;
        /// an empty list matches nothing and gives null.
        /// </summary>
        public ScheduledMeeting FindNextMeetingForAnyParticipant(List<string> emails, string meetingId, DateTime endtime)
        {
            // starttime is selected because PostgreSQL requires the ORDER BY column of a SELECT
            // DISTINCT to appear in the select list.
            var query = @"
                SELECT DISTINCT content, hash, created, starttime
                FROM synergyjoin.legacydbstructure,
                jsonb_array_elements(content->'participants') participants
                WHERE location = ''
                AND participants->>'EmailAddress'::text = ANY (@emails)
                AND content->>'Id' <> @meetingid
                AND starttime >= @endtime
                ORDER BY starttime ASC
                LIMIT 1";

            query = DbScriptTransformer.Transform(query);
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var item = db.QueryFirstOrDefault<HashedContent>(query, new {emails = emails.ToArray(), meetingid = meetingId, endtime});
                return item != null ? DeserializeAndLoadCoreMeeting(item) : null;
            }
        }

        /// <summary>
        /// Both outputs start as null and stay null when no following meeting is found. The end
        /// used for the arithmetic is the later of the extended end and the scheduled end.
        /// </summary>
        public void GetMinutesUntilNextMeeting(ScheduledMeeting scheduledMeeting, out int? minutesUntilNextMeeting, out int? minutesUntilUriIsBeingReused)
        {
            minutesUntilNextMeeting = null;
            minutesUntilUriIsBeingReused = null;
            // For example, scheduled end 10:00 and extended end 10:30 give 10:30; with no
            // ExtendedEndTime, or one not later than 10:00, the scheduled 10:00 is kept.
            var meetingEndTime = scheduledMeeting.ExtendedEndTime.HasValue && scheduledMeeting.ExtendedEndTime.Value > scheduledMeeting.meeting.endtime
                ? scheduledMeeting.ExtendedEndTime.Value
                : scheduledMeeting.meeting.endtime;
            var nextMeetingWithSameUri = FindNextMeetingWithSameUri(scheduledMeeting.URI, meetingEndTime.ToUniversalTime(),
                scheduledMeeting.Id.ToString());
            // Time until the URI is reused counts back from the next meeting's start by
            // StartBuffer minutes; with end 10:30, next start 11:00 and a buffer of 10 this is
            // 10:50 − 10:30 = 20. The int cast truncates and the result is negative if the next
            // meeting starts inside the buffer.
            if (nextMeetingWithSameUri != null)
                minutesUntilUriIsBeingReused = (int)(nextMeetingWithSameUri.meeting.starttime.AddMinutes(-1 * applicationSettings.StartBuffer) - meetingEndTime).TotalMinutes;

            // Only participants whose email matches a configured endpoint Alias by
            // EqualsIgnoreCase are searched, so meetings sharing only other attendees are ignored.
            var participants = new List<string>();
            foreach (var participant in scheduledMeeting.participants) {
                if (applicationSettings.endpoints.Any(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress)))
                    participants.Add(participant.EmailAddress);
            }

            // This search starts from the scheduled end, while the minutes below are measured from
            // the possibly extended end, with no start buffer subtracted.
            var nextMeeting = FindNextMeetingForAnyParticipant(participants, scheduledMeeting.Id.ToString(),
                scheduledMeeting.meeting.endtime.ToUniversalTime());
            if (nextMeeting != null)
                minutesUntilNextMeeting = (int)(nextMeeting.meeting.starttime - meetingEndTime).TotalMinutes;
        }
        #endregion

        /// <summary>
        /// Same as TryMergeUpsert with no condition, but turns a false result into an exception
        /// naming the meeting Id.
        /// </summary>
        public void MergeUpsert(ScheduledMeeting scheduledMeeting, Action<ScheduledMeeting> updater)
        {
            if (!TryMergeUpsert(scheduledMeeting, updater, null))
                throw new Exception($"Unable to merge meeting {scheduledMeeting.Id}");
        }

        /// <summary>
        /// Writes the meeting with optimistic concurrency: updater is applied, TryUpsert stores it
        /// only if the row's hash is unchanged, and on a conflict the persisted version is
        /// reloaded, condition is checked on it, updater is reapplied and the write is retried.
        /// Returns false when the conflict cannot be resolved.
        /// </summary>
        public bool TryMergeUpsert(ScheduledMeeting scheduledMeeting, Action<ScheduledMeeting> updater, Func<ScheduledMeeting, bool> condition)
        {
            this._meetingProfilers.EmptyStepIfExists(scheduledMeeting.meeting.NativeID, nameof(TryMergeUpsert));
            using (var db = DbConnectionFactory.GetDbConnection()) {
                var mergingMeeting = scheduledMeeting;
                // The first application mutates the caller's object itself, since mergingMeeting
                // starts as the same reference.
                updater?.Invoke(mergingMeeting);

                var retries = 0;
                // Allows at most six TryUpsert calls, for retries 0 through 5.
                while (retries <= 5) {
                    //attempt to upsert.
                    if (TryUpsert(db, mergingMeeting)) {
                        // Was have to retry because it was already changed.  
                        // sync the object referenced with what was ultimately persisted.
                        if (retries > 0)
                        {
                            _logger.JalviviaDebug($"Upsert of {scheduledMeeting.Id} after {retries} attempts");
                            // After a retry the written object is a reloaded copy, so its state,
                            // including the new hash, is copied back onto the caller's instance.
                            scheduledMeeting.CopyPropertiesFrom(mergingMeeting);
                        }
                        return true;
                    }

                    // Without an updater there is nothing to reapply to a reloaded meeting, so one
                    // failed attempt ends the merge.
                    if (updater == null)
                        return false;

                    //something has changed it, both this and the referenced meeting may not be the same.
                    var currentlyPersistedMeeting = this.Get(scheduledMeeting.Id.ToString());
                    // A null reload means the row no longer exists live, for example after Delete,
                    // and the merge gives up.
                    if (currentlyPersistedMeeting == null)
                        return false;

                    //we already clearly stated the conditions to match, apparently conditions have changed and they do not match anymore.
                    //do not keep trying to update an outdated meeting version if conditions are not met.
                    if (condition == null || condition(currentlyPersistedMeeting))
                    {
                        // call the update on a newly loaded instance of the specified meeting.
                        updater(currentlyPersistedMeeting);

                        //now try to upsert...
                        mergingMeeting = currentlyPersistedMeeting;
                        // The retry then writes the reloaded object, whose Hash is the current
                        // stored one, so the hash check can pass unless another writer changes the
                        // row again first.
                        retries++;
                    }
                    else
                    {
                        // Only a false condition reaches this branch, because a null condition
                        // always takes the update path above.
                        if(condition != null)
                            _logger.JalviviaDebug($"Upsert of {scheduledMeeting.Id} failed because condition is not met");
                        return false;
                    }
                }

                // Reached after the sixth attempt fails.
                _logger.JalviviaDebug($"Upsert of {scheduledMeeting.Id} failed after {retries} retries");
                return false;
            }
        }

        /// <summary>
        /// Inserts the meeting, or updates its row only when the stored hash still equals the hash
        /// the object was loaded with. Returns true when a row was written and then stores the new
        /// hash on the object.
        /// </summary>
        private bool TryUpsert(IDbConnection db, ScheduledMeeting scheduledMeeting)
        {
            // The conflict key fullpath is derived from Filename, so the same meeting lands on the
            // same row only while PopulateFilename produces the same name for it.
            MeetingManagerDiskOperations.PopulateFilename(scheduledMeeting);

            var databaseRoot = FileBackend.GetDatabaseRoot();
            var fullPath = FileBackend.Combine(databaseRoot, MeetingManagerDiskOperations.RemoveAlphaNumericCharacters(scheduledMeeting.Filename));

            // A new fullpath is inserted regardless of oldhash, because the hash test sits only on
            // the update branch. An existing row whose hash differs makes the update affect zero
            // rows, which TryUpsert reports as false.
            var query = @"
                INSERT INTO synergyjoin.legacydbstructure
                (
                    fullpath,
                    location,
                    content,
                    created,
                    modified,
                    hash,
                    starttime,
                    endtime,
                    id,
                    participantemails,
                    participantuniqueids,
                    nativeid,
                    usesgateway,
                    incompatibilitychecked
                )
                VALUES(@fullpath, '', @content::jsonb, @created, @modified, @hash, @starttime, @endtime, @id, @participantemails, @participantuniqueids, @nativeid, @usesgateway, @incompatibilitychecked)
                ON CONFLICT (fullpath) DO UPDATE
                SET content = excluded.content, modified = excluded.modified, hash = excluded.hash, starttime = excluded.starttime, endtime = excluded.endtime,
                    id = excluded.id, participantemails = excluded.participantemails, participantuniqueids = excluded.participantuniqueids, nativeid = excluded.nativeid, usesgateway = excluded.usesgateway, incompatibilitychecked = excluded.incompatibilitychecked
                WHERE synergyjoin.legacydbstructure.hash = @oldhash";

            query = DbScriptTransformer.Transform(query);

            // Both clean-ups change the caller's object before serialization, so the JSON, the
            // hash and the in-memory meeting all reflect the removed content.
            RemoveBadCharactersForSqlAscii(scheduledMeeting);
            RemoveInviteBodyIfCloud(scheduledMeeting);
            var newContent = JsonConvert.SerializeObject(scheduledMeeting);

            using (var hasher = SHA384.Create()) {
                // SHA-384 gives 48 bytes; BitConverter writes them as upper-case hex pairs joined
                // by dashes, and removing the dashes leaves a 96-character string.
                var hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(newContent))).Replace("-", "");
                // The columns after content duplicate values from the JSON so the queries above
                // can filter and index on them; times are stored in UTC.
                var updated = db.Execute(query,
                        new {
                            fullpath = fullPath,
                            content = newContent,
                            created = DateTime.UtcNow,
                            modified = DateTime.UtcNow,
                            hash = hash,
                            oldhash = scheduledMeeting.Hash,
                            starttime = scheduledMeeting.meeting.starttime.ToUniversalTime(),
                            endtime = scheduledMeeting.meeting.endtime.ToUniversalTime(),
                            id = scheduledMeeting.Id.ToString(),
                            participantemails = scheduledMeeting.participants.Select(x => x.EmailAddress).ToList(),
                            participantuniqueids = scheduledMeeting.participants.Select(x => x.uniqueId).ToList(),
                            nativeid = scheduledMeeting.meeting.NativeID,
                            usesgateway = scheduledMeeting.UsesGateway,
                            incompatibilitychecked = scheduledMeeting.IncompatibilityChecked
                        }) > 0;

                // The hash is only advanced on success, so a failed attempt leaves the object's
                // old hash in place.
                if (updated)
                    scheduledMeeting.Hash = hash;

                return updated;
            }
        }

        /// <summary>
        /// Opens its own connection and delegates to the overload below.
        /// </summary>
        public void Upsert(ScheduledMeeting scheduledMeeting)
        {
            using (var db = DbConnectionFactory.GetDbConnection())
                Upsert(db, scheduledMeeting);
        }

        /// <summary>
        /// Writes the meeting without a concurrency check: it inserts, or overwrites the row
        /// whenever the new hash differs from the stored one, and always sets the object's Hash to
        /// the computed value.
        /// </summary>
        public void Upsert(IDbConnection db, ScheduledMeeting scheduledMeeting)
        {
            this._meetingProfilers.EmptyStepIfExists(scheduledMeeting.meeting.NativeID, nameof(Upsert));

            MeetingManagerDiskOperations.PopulateFilename(scheduledMeeting);

            var databaseRoot = FileBackend.GetDatabaseRoot();
            var fullPath = FileBackend.Combine(databaseRoot, MeetingManagerDiskOperations.RemoveAlphaNumericCharacters(scheduledMeeting.Filename));

            // Unlike TryUpsert, the update condition compares against the incoming hash, so an
            // identical document causes no write and leaves modified unchanged.
            var query = @"
                INSERT INTO synergyjoin.legacydbstructure
                (
                    fullpath,
                    location,
                    content,
                    created,
                    modified,
                    hash,
                    starttime,
                    endtime,
                    id,
                    participantemails,
                    participantuniqueids,
                    nativeid,
                    usesgateway,
                    incompatibilitychecked
                )
                VALUES(@fullpath, '', @content::jsonb, @created, @modified, @hash, @starttime, @endtime, @id, @participantemails, @participantuniqueids, @nativeid, @usesgateway, @incompatibilitychecked)
                ON CONFLICT (fullpath) DO UPDATE
                SET content = excluded.content, modified = excluded.modified, hash = excluded.hash, starttime = excluded.starttime, endtime = excluded.endtime,
                    id = excluded.id, participantemails = excluded.participantemails, participantuniqueids = excluded.participantuniqueids, nativeid = excluded.nativeid, usesgateway = excluded.usesgateway, incompatibilitychecked = excluded.incompatibilitychecked
                WHERE synergyjoin.legacydbstructure.hash <> excluded.hash";

            query = DbScriptTransformer.Transform(query);

            RemoveBadCharactersForSqlAscii(scheduledMeeting);
            RemoveInviteBodyIfCloud(scheduledMeeting);
            var newContent = JsonConvert.SerializeObject(scheduledMeeting);

            using (var hasher = SHA384.Create())
            {
                var hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(newContent))).Replace("-", "");
                db.Execute(query, new
                {
                    fullpath = fullPath,
                    content = newContent,
                    created = DateTime.UtcNow,
                    modified = DateTime.UtcNow,
                    hash = hash,
                    starttime = scheduledMeeting.meeting.starttime.ToUniversalTime(),
                    endtime = scheduledMeeting.meeting.endtime.ToUniversalTime(),
                    id = scheduledMeeting.Id.ToString(),
                    participantemails = scheduledMeeting.participants.Select(x => x.EmailAddress).ToList(),
                    participantuniqueids = scheduledMeeting.participants.Select(x => x.uniqueId).ToList(),
                    nativeid = scheduledMeeting.meeting.NativeID,
                    usesgateway = scheduledMeeting.UsesGateway,
                    incompatibilitychecked = scheduledMeeting.IncompatibilityChecked
                });

                // Set even when no row changed, which is consistent because in that case the
                // stored hash already equals this one.
                scheduledMeeting.Hash = hash;
            }
        }

        #region Delete

        /// <summary>
        /// Opens its own connection and delegates to the overload below.
        /// </summary>
        public void Delete(string id, bool moveToArchive)
        {
            using (var db = DbConnectionFactory.GetDbConnection())
                Delete(db, id, moveToArchive);
        }

        /// <summary>
        /// Optionally archives, then removes every live row whose JSON Id equals id; deleting an
        /// unknown id affects no rows and does not fail.
        /// </summary>
        public void Delete(IDbConnection db, string id, bool moveToArchive)
        {
            if (moveToArchive) {
                // Copies the live row into the archive with created and modified set to now. If
                // the archive already holds that fullpath, its content is replaced but jsonb_set
                // puts back the Id already stored in the archived row.
                var insertArchiveQuery = @"
                INSERT INTO synergyjoin.LegacyDbStructureArchive (fullpath, location, content, created, modified, hash, starttime, endtime)
                SELECT fullpath, location, content, now(), now(), hash, starttime, endtime FROM synergyjoin.LegacyDbStructure
                WHERE location = '' AND content->>'Id' = @id
                ON CONFLICT (fullpath)
                DO UPDATE
                SET content = jsonb_set(excluded.content, '{Id}', LegacyDbStructureArchive.content->'Id'),
                hash = excluded.hash, starttime = excluded.starttime, endtime = excluded.endtime, modified = now()";
                db.Execute(insertArchiveQuery, new {id});
            }

            // Runs after the archive copy, since that INSERT ... SELECT reads the same live row
            // this statement removes.
            var deleteQuery = @"
                DELETE FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND content->>'Id' = @id";

            deleteQuery = DbScriptTransformer.Transform(deleteQuery);
            db.Execute(deleteQuery, new {id});
        }
        #endregion

        /// <summary>
        /// Unlike the other participant joins here there is no DISTINCT, so each participant entry
        /// whose EmailAddress equals endpointAlias adds its own row. Start and end are converted to
        /// UTC before overlapping them with the stored range.
        /// </summary>
        [Obsolete("This code is not in use - do not use this method!")]
        public List<ScheduledMeeting> GetScheduledMeetingsWithParticipantInTimeWindow(string endpointAlias, DateTime start, DateTime end, bool loadCoreMeeting)
        {
            using var db = DbConnectionFactory.GetDbConnection();
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure,
                jsonb_array_elements(content->'participants') participants
                WHERE location = ''
                AND participants->>'EmailAddress' = @endpointAlias
                AND TSTZRANGE(starttime, endtime) && TSTZRANGE(@start, @end)";

            query = DbScriptTransformer.Transform(query);
            var result = db.Query<HashedContent>(query,
                new {endpointAlias, start = start.ToUniversalTime(), end = end.ToUniversalTime()},
                buffered: true);

            if (loadCoreMeeting)
                return result.Select(x => DeserializeAndLoadCoreMeeting(x)).ToList();

            return result.Select(x => Deserialize(x)).ToList();
        }


        /// <summary>
        /// Async form of the method above; when loadCoreMeeting is true the core meetings are
        /// loaded one after another, each awaited before the next.
        /// </summary>
        [Obsolete("This code is not in use - do not use this method!")]
        public async Task<List<ScheduledMeeting>> GetScheduledMeetingsWithParticipantInTimeWindowAsync(string endpointAlias, DateTime start, DateTime end, bool loadCoreMeeting)
        {
            using var db = DbConnectionFactory.GetDbConnection();
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure,
                jsonb_array_elements(content->'participants') participants
                WHERE location = ''
                AND participants->>'EmailAddress' = @endpointAlias
                AND TSTZRANGE(starttime, endtime) && TSTZRANGE(@start, @end)";

            query = DbScriptTransformer.Transform(query);
            var result = await db.QueryAsync<HashedContent>(query,
                new {endpointAlias, start = start.ToUniversalTime(), end = end.ToUniversalTime()});

            if (loadCoreMeeting) {
                var resultWithCoreMeetings = new List<ScheduledMeeting>();
                foreach (var svrJson in result)
                    resultWithCoreMeetings.Add(await DeserializeAndLoadCoreMeetingAsync(svrJson));

                return resultWithCoreMeetings;
            }

            return result.Select(x => Deserialize(x)).ToList();
        }
        #region Private methods
        /// <summary>
        /// Returns live meetings whose range contains the current UTC time, using the caller's
        /// connection. A TSTZRANGE built from two bounds includes its start and excludes its end,
        /// so a meeting is no longer ongoing at the exact end instant.
        /// </summary>
        public List<ScheduledMeeting> FindOngoingMeetings(IDbConnection db)
        {
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND @now::timestamptz <@ TSTZRANGE(starttime, endtime); ";

            query = DbScriptTransformer.Transform(query);
            //this is done using UTC
            return db.Query<HashedContent>(query, new {now = DateTime.UtcNow}, buffered: true)
                    .Select(x => DeserializeAndLoadCoreMeeting(x)).ToList();
        }

        /// <summary>
        /// Returns live meetings spanning more than one day that have not been modified for
        /// minIdleMinutes, without loading core meetings.
        /// </summary>
        public List<ScheduledMeeting> FindPotentiallyInconsistentMeetings(int minIdleMinutes)
        {
            using (var db = DbConnectionFactory.GetDbConnection()) {
                // minIdleMinutes is written straight into the SQL text, e.g. 30 becomes interval
                // '30 minutes', so the statement changes with each value instead of binding a
                // parameter.
                var query = $@"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND (endtime - starttime) > interval '1 day'
                AND modified < now() - interval '{minIdleMinutes} minutes'";

                query = DbScriptTransformer.Transform(query);
                return db.Query<HashedContent>(query,
                        buffered: true)
                    .Select(x => Deserialize(x))
                    .ToList();
            }
        }

        /// <summary>
        /// Finds the stored meeting matching a single meeting using the factory's single-meeting
        /// condition.
        /// </summary>
        public ScheduledMeeting GetMatchingSingleScheduledMeeting(IDbConnection db, Meeting meeting)
        {
            var (conditions, parameters) = MeetingQueryFactory.GetSingleMeetingQuery(meeting);

            return GetScheduledMeetingWithConditions(db, conditions, parameters);
        }

        public ScheduledMeeting GetMatchingOccurrenceScheduledMeeting(IDbConnection db, Meeting meeting)
        {
            var (conditions, parameters) = MeetingQueryFactory.GetOccurrenceQuery(meeting);

            return GetScheduledMeetingWithConditions(db, conditions, parameters);
        }

        public ScheduledMeeting GetMatchingOrphanOccurrenceScheduledMeeting(IDbConnection db, Meeting meeting)
        {
            var (conditions, parameters) = MeetingQueryFactory.GetOrphanOccurrenceQuery(meeting);

            return GetScheduledMeetingWithConditions(db, conditions, parameters);
        }

        /// <summary>
        /// Shared by the three GetMatching methods: the factory fragment is appended after AND, so
        /// it must be a complete boolean expression whose parameter names exist in parameters.
        /// Returns the first matching row, in no defined order, or null.
        /// </summary>
        private ScheduledMeeting GetScheduledMeetingWithConditions(IDbConnection db, string condition, object parameters)
        {
            var query = @"
                SELECT content, hash, created
                FROM synergyjoin.legacydbstructure
                WHERE location = ''
                AND " + condition;

            query = DbScriptTransformer.Transform(query);
            var item = db.QueryFirstOrDefault<HashedContent>(query, parameters);

            if (item == null)
                return null;

            return DeserializeAndLoadCoreMeeting(item);
        }

        /// <summary>
        /// Purges archive rows last modified more than dataRetentionDays ago; e.g. 30 keeps only
        /// rows touched within the last 30 days. The day count is written into the SQL text.
        /// </summary>
        public void DeleteOldArchivedData(IDbConnection db, int dataRetentionDays)
        {
            var query = $@"
                DELETE FROM synergyjoin.legacydbstructurearchive WHERE age(now(), modified) > INTERVAL '{dataRetentionDays} days'";

            db.Execute(query);
        }

        /// <summary>
        /// Does nothing when the meeting, its inner meeting or the invite body is null or empty;
        /// otherwise deletes every occurrence of each character in _badCharsForSqlAscii.
        /// </summary>
        private void RemoveBadCharactersForSqlAscii(ScheduledMeeting scheduledMeeting)
        {
            if (string.IsNullOrEmpty(scheduledMeeting?.meeting?.invitebody))
                return;

            foreach (var c in this._badCharsForSqlAscii)
                scheduledMeeting.meeting.invitebody = scheduledMeeting.meeting.invitebody.Replace(c, "");
        }


        /// <summary>
        /// When IsInSuiteCloud is true the invite body is set to null on the caller's object, so it
        /// is neither stored nor hashed and stays gone from that instance afterwards.
        /// </summary>
        private void RemoveInviteBodyIfCloud(ScheduledMeeting scheduledMeeting)
        {
            if (!this._suiteCloudHelper.IsInSuiteCloud())
                return;
            scheduledMeeting.meeting.invitebody = null;
        }
        #endregion
    }
}
