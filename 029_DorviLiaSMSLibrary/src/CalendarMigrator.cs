/*
 * Moves stored meeting data to a Graph-based calendar by fetching the meetings again through Graph
 * and grafting the locally owned fields of the old records onto the fetched ones.
 * CalendarMigrationRequired decides whether this is needed. MigrateToNewCalendar then reads the
 * old meetings, creates empty copies of the meeting and URI reservation tables, runs one Graph
 * sync, matches the fetched meetings against the old ones and upserts the merged result. Finally
 * the old tables are renamed aside, the copies take their names and two setup scripts run inside
 * one transaction scope. Script-name rewrites registered on the shared DBScriptTransformer last
 * only for the migration and are cleared even when a step throws.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.JoinScripts;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models;
using APIMeeting = DorviLia.Core.Library.Models.APIMeeting;
using DorviLia.SMS.Library.Database;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Transactions;

namespace DorviLia.SMS.Library
{
    public class CalendarMigrator
    {
        readonly ILogger<CalendarMigrator> _logger;

        private ApplicationSettings AppSettings { get; }
        private IDbConnectionFactory DbConnectionFactory { get; }
        private ScheduledMeetingRepository ScheduledMeetingRepository { get; }
        private CalendarSyncStatusRepository CalendarSyncStatusRepository { get; }
        private DBScriptTransformer DbScriptTransformer { get; }
        private RecurringMeetingRepository RecurringMeetingRepository { get; }
        /// <summary>
        /// Holds the injected calendar API only when it is the Graph implementation, because the
        /// `as` cast yields null for any other implementation; the migration uses its
        /// Graph-specific throw-on-error switch.
        /// </summary>
        private CalendarIntegrationAPIMicrosoftGraph GraphCalendarApi { get; }



        /// <summary>Constructor should be used when automatically instantiating the class from the DI container</summary>
        public CalendarMigrator(ILoggerFactory loggerFactory, ApplicationSettings appSettings, IDbConnectionFactory dbConnectionFactory, RecurringMeetingRepository recurringMeetingRepository, ScheduledMeetingRepository scheduledMeetingRepository, IUriReservationsRepository uriReservationsRepository, CalendarSyncStatusRepository calendarSyncStatusRepository, DBScriptTransformer dbScriptTransformer, ICalendarIntegrationAPI calendarApi)
        {
            _logger = loggerFactory.CreateLogger<CalendarMigrator>();
            AppSettings = appSettings;
            DbConnectionFactory = dbConnectionFactory;
            ScheduledMeetingRepository = scheduledMeetingRepository;
            CalendarSyncStatusRepository = calendarSyncStatusRepository;
            DbScriptTransformer = dbScriptTransformer;
            RecurringMeetingRepository = recurringMeetingRepository;
            GraphCalendarApi = calendarApi as CalendarIntegrationAPIMicrosoftGraph;
        }

        /// <summary>
        /// A migration is required when the configured calendar is Graph while the stored meetings originate from EWS
        /// </summary>
        public bool CalendarMigrationRequired()
        {
            // Any configured calendar type other than 3 means no migration is needed. The second
            // check then requires the stored meetings to report an EWS origin, so both conditions
            // must hold for true.
            if (AppSettings.CalendarType != 3)
                return false;

            if (ScheduledMeetingRepository.GetCalendarTypeForExistingMeetings() != APIMeeting.CalendarOriginType.EWS)
                return false;

            return true;
        }

        /// <summary>
        /// Three things need to happen
        /// 1. Retrieve all scheduled meetings from Graph API
        /// 2. Update all meetings in scheduled_meeting table with values from ews
        ///     - This creates a migration table consisting of all relevant meeting information. If we make changes to the model later on this won't be an issue
        ///     - If any meetings from graph cannot be matched with the stored meetings return them so they can be processed as new meetings by MeetingSynchronizerThread
        /// 3. Repair database state, rename tables, run createsetup script
        /// </summary>
        public UpdatedMeetingResponse MigrateToNewCalendar(BootstrapPersistentData bsd)
        {
            _logger.JalviviaInformation("Starting migration from EWS to Graph");

            // Stays empty unless some Graph meetings find no old counterpart, so a fully matched
            // migration returns an empty response.
            UpdatedMeetingResponse calendarUpdatesForNewMeetings = new();

            try
            {
                using (var db = DbConnectionFactory.GetDbConnection())
                {
                    // The old meetings are read before the Graph pass, because after it the same
                    // repositories are read again to obtain the Graph-side meetings.
                    var allMeetingsOldCalendar = ScheduledMeetingRepository.GetAll();
                    var recurringMeetingsOldCalendar = RecurringMeetingRepository.GetAll();

                    string oldTableName = "legacydbstructure";
                    string newTableName = oldTableName + "_migration";
                    // From here on, every script run through the shared transformer has each
                    // occurrence of the table name replaced, ignoring case, with the _migration
                    // name. The name is used as a regex pattern, so it must stay free of regex
                    // metacharacters. Example: a script naming LegacyDbStructure gets
                    // legacydbstructure_migration instead.
                    DbScriptTransformer.AddTransformation((script) => Regex.Replace(script, oldTableName, newTableName, RegexOptions.IgnoreCase));

                    string oldUriTable = "urireservations";
                    string newUriTable = oldUriTable + "_migration";
                    DbScriptTransformer.AddTransformation((script) => Regex.Replace(script, oldUriTable, newUriTable, RegexOptions.IgnoreCase));
                    // An existing migration table means an earlier run stopped partway. Both
                    // copies are then reused as they are, and only the meeting table is checked,
                    // so the URI copy is assumed to exist alongside it.
                    if (TableExists(db, newTableName))
                    {
                        _logger.JalviviaInformation($"Migration table {newTableName} already exists, this indicates that the migration was previously started but not completed. Trying to continue.");
                    }
                    else
                    {
                        // Both copies are created before the Graph pass and the matching, so they
                        // are in place when the renames at the end run.
                        CreateTable(db, oldTableName, newTableName);
                        CreateTable(db, oldUriTable, newUriTable);
                    }

                    List<ScheduledMeeting> allMeetingsNewCalendar = [];
                    List<RecurringMeeting> recurringMeetingsNewCalendar = [];
                    // Runs one Graph sync and then fills both lists from the repositories.
                    GetMeetingsFromGraphCalendar(allMeetingsNewCalendar, recurringMeetingsNewCalendar);

                    List<ScheduledMeeting> unmatchedMeetings = [];
                    MigrateValuesFromOldDatabase(allMeetingsOldCalendar, recurringMeetingsOldCalendar, allMeetingsNewCalendar, recurringMeetingsNewCalendar, unmatchedMeetings);

                    RenameDatabaseTables(db, oldTableName, newTableName, oldUriTable, newUriTable, bsd);

                    // Graph meetings without an old counterpart are not upserted during matching;
                    // they are handed back to the caller in the response instead.
                    if (unmatchedMeetings.Any())
                    {
                        _logger.JalviviaInformation($"Migration found {unmatchedMeetings.Count} meetings in graph which could not be matched with meetings from ews, queueing these to be processed as new meetings by MeetingSynchronizerThread");
                        calendarUpdatesForNewMeetings.updatedMeetings.AddRange(unmatchedMeetings);
                    }

                    _logger.JalviviaInformation("Migration from EWS to Graph completed");
                }
            }
            finally
            {
                // Runs on success and on failure, so the name rewrites registered above cannot
                // affect later scripts run through the same transformer.
                DbScriptTransformer.Clear();
            }

            return calendarUpdatesForNewMeetings;
        }

        private bool TableExists(IDbConnection db, string tablename)
        {
            // Looks only in the fixed synergyjoin schema. The name is lowercased because
            // PostgreSQL stores unquoted identifiers in lower case, so a mixed-case name would
            // otherwise never match.
            return db.QuerySingle<bool>("SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_schema = @schema AND table_name = @tablename);", new { schema = "synergyjoin", tablename = tablename.ToLower() });
        }

        private void CreateTable(IDbConnection db, string oldTablename, string newTableName)
        {
            // LIKE ... INCLUDING ALL copies the source table's columns, defaults, constraints and
            // indexes but no rows, and IF NOT EXISTS turns a repeated call into a no-op. Names are
            // spliced into the SQL text, so they must be valid unquoted identifiers.
            db.Execute($"CREATE TABLE IF NOT EXISTS synergyjoin.{newTableName} (LIKE synergyjoin.{oldTablename} INCLUDING ALL)");
        }

        private void RenameTable(IDbConnection db, string oldName, string newName)
        {
            // Unlike CreateTable, this fails if the source is missing or the target name is taken.
            // RenameDatabaseTable avoids a taken target for the tables moved aside.
            db.Execute($"ALTER TABLE synergyjoin." + oldName + " RENAME TO " + newName);
        }

        private void RenameDatabaseTables(IDbConnection db, string oldDbTable, string newDbTable, string oldUriTable, string newUriTable, BootstrapPersistentData bsd)
        {
            // The old tables are moved aside before the copies take their names, because the names
            // must be free first. The two setup scripts then run against the renamed tables. If
            // any step throws, Complete is never reached and the ambient transaction is rolled
            // back when the scope is disposed.
            using (var ts = new TransactionScope())
            {
                // Only the moved-aside names get a numeric suffix when taken, so repeated
                // migrations keep every earlier backup. The copies must land exactly on the
                // original names.
                RenameDatabaseTable(db, oldDbTable, oldDbTable + "_old_ews", true);
                RenameDatabaseTable(db, newDbTable, oldDbTable, false);
                RenameDatabaseTable(db, oldUriTable, oldUriTable + "_old_ews", true);
                RenameDatabaseTable(db, newUriTable, oldUriTable, false);

                new s100_CreateLegacyFileTable(bsd).Run(db);
                new s1000_SetupTelvaRoAPI(bsd).Run(db);

                ts.Complete();
            }
        }

        private void RenameDatabaseTable(IDbConnection db, string oldDbTable, string newDbTable, bool appendNumberIfNewPathExists = false)
        {
            _logger.JalviviaInformation($"Renaming database table from {oldDbTable} to {newDbTable}");

            string newTableName = newDbTable;
            if (appendNumberIfNewPathExists)
            {
                // Suffixes start at 2. If the base name x_old_ews is taken, the loop tries
                // x_old_ews2, then x_old_ews3, and so on until it finds a free name.
                int count = 1;
                while (TableExists(db, newTableName))
                {
                    count++;
                    newTableName = newDbTable + count;
                }
            }

            RenameTable(db, oldDbTable, newTableName);
        }

        private void GetMeetingsFromGraphCalendar(List<ScheduledMeeting> allMeetingsNewCalendar, List<RecurringMeeting> recurringMeetingsNewCalendar)
        {
            _logger.JalviviaInformation($"Getting meetings from graph api");

            // Set before the fetch so that an update error surfaces here as an exception. That
            // skips matching and the renames and goes straight to the finally block in
            // MigrateToNewCalendar.
            GraphCalendarApi.ThrowExceptionOnGetUpdatesError = true;
            int syncGeneration = CalendarSyncStatusRepository.GetCurrentSyncGeneration();
            // The fetch runs under the next sync generation, which is then stored with false. The
            // prefix increment makes syncGeneration hold the new value for both calls: with a
            // current generation of 7, the fetch uses 8 and 8 is recorded.
            GraphCalendarApi.GetUpdatedMeetings(++syncGeneration, DateTime.UtcNow, CancellationToken.None);
            CalendarSyncStatusRepository.UpdateCalendarSyncStatus(syncGeneration, false);

            // The fetched meetings are read back through the repositories; the API call's return
            // value is not used.
            allMeetingsNewCalendar.AddRange(ScheduledMeetingRepository.GetAll());
            recurringMeetingsNewCalendar.AddRange(RecurringMeetingRepository.GetAll());
            _logger.JalviviaInformation($"Migration: Got {allMeetingsNewCalendar.Count} meetings and {recurringMeetingsNewCalendar.Count} recurring meetings");
        }

        /// <summary>
        /// allMeetingsNewCalendar is modified, the new meetings are updated with fields from the old version based on the matching.
        /// Matching is done by grouping meetings based on the globalObjectId, then the start time since there can be multiple instances of the same meeting.
        /// </summary>
        private void MigrateValuesFromOldDatabase(List<ScheduledMeeting> allMeetingsOldCalendar, List<RecurringMeeting> recurringMeetingsOldCalendar, List<ScheduledMeeting> allMeetingsNewCalendar, List<RecurringMeeting> recurringMeetingsNewCalendar, List<ScheduledMeeting> unmatchedMeetings)
        {
            _logger.JalviviaInformation($"Starting matching new meetings with old meetings");

            MigrateAllMeetings(allMeetingsOldCalendar, allMeetingsNewCalendar, unmatchedMeetings);

            MigrateRecurringMeetings(recurringMeetingsOldCalendar, recurringMeetingsNewCalendar);
        }

        private void MigrateRecurringMeetings(List<RecurringMeeting> recurringMeetingsOldCalendar, List<RecurringMeeting> recurringMeetingsNewCalendar)
        {
            // Recurring meetings are matched on UniqueGlobalMeetingId alone, and ToDictionary
            // throws if two old recurring meetings share an id. Unlike single meetings, unmatched
            // recurring meetings are only logged and are not returned to the caller.
            var dict = recurringMeetingsOldCalendar.ToDictionary(x => (object) x.UniqueGlobalMeetingId);
            foreach (var meeting in recurringMeetingsNewCalendar)
            {
                if (dict.TryGetValue(meeting.UniqueGlobalMeetingId, out var recurringMeeting))
                {
                    _logger.JalviviaInformation($"Migration: Found match for recurring meeting {meeting.MeetingTitle} {meeting.UniqueGlobalMeetingId}, updating values");
                    // Copies the URI, pool and PIN values from the old record onto the Graph-side
                    // record before writing it.
                    PopulateWithMigratedData(meeting, recurringMeeting);
                    RecurringMeetingRepository.Upsert(meeting);
                }
                else
                {
                    _logger.JalviviaInformation($"Migration: No match for recurring meeting {meeting.MeetingTitle} {meeting.UniqueGlobalMeetingId}");
                }
            }
        }

        private void MigrateAllMeetings(List<ScheduledMeeting> allMeetingsOldCalendar, List<ScheduledMeeting> allMeetingsNewCalendar, List<ScheduledMeeting> unmatchedMeetings)
        {
            // Old meetings are grouped by cleanGlobalObjectId because several stored instances can
            // share one id. Each new meeting then searches only its own group.
            var dict = allMeetingsOldCalendar.GroupBy(x => x.meeting.cleanGlobalObjectId).ToDictionary(x => x.Key, x => x.ToList());
            foreach (var meeting in allMeetingsNewCalendar)
            {
                if (!dict.TryGetValue(meeting.meeting.cleanGlobalObjectId, out var meetings))
                {
                    _logger.JalviviaInformation($"Migration: Found no match for {meeting.MeetingTitle} starting at {meeting.meeting.starttime}");
                    unmatchedMeetings.Add(meeting);
                    continue;
                }

                ScheduledMeeting scheduledMeeting;
                // With several old candidates the start time must match exactly; a single
                // candidate is taken whatever its start time. Example: old instances at 09:00 and
                // 10:00 under one id match a new 10:00 meeting to the second, while a new 11:00
                // meeting finds none and becomes unmatched.
                if (meetings.Count > 1)
                {
                    scheduledMeeting = meetings.FirstOrDefault(x =>x.meeting.starttime == meeting.meeting.starttime);
                }
                else
                    scheduledMeeting = meetings.FirstOrDefault();

                // FirstOrDefault returns null when no candidate shares the start time, so such
                // meetings also go to the unmatched list.
                if (scheduledMeeting == null)
                {
                    _logger.JalviviaInformation($"Migration: Found no match for {meeting.MeetingTitle} starting at {meeting.meeting.starttime}");
                    unmatchedMeetings.Add(meeting);
                    continue;
                }

                _logger.JalviviaInformation($"Migration: Found match for {meeting.MeetingTitle} starting at {meeting.meeting.starttime}, updating values");
                PopulateWithMigratedData(meeting, scheduledMeeting);
                // Upsert receives the merged meeting, which now carries the old row's Id.
                ScheduledMeetingRepository.Upsert(meeting);
            }
        }

        private void PopulateWithMigratedData(ScheduledMeeting newMeeting, ScheduledMeeting oldMeeting)
        {
            // Copies only locally held state: the stored Id, notification flags, VMR provisioning
            // state, recording and streaming paths, PINs, secrets and pool. Every other field
            // keeps the value fetched from Graph.
            newMeeting.Id = oldMeeting.Id;
            newMeeting.InvitationSentToParticipants = oldMeeting.InvitationSentToParticipants;
            newMeeting.InvitationSentToParticipantsAtStartupBuffer = oldMeeting.InvitationSentToParticipantsAtStartupBuffer;
            newMeeting.LastConferenEndNotificationSent = oldMeeting.LastConferenEndNotificationSent;
            newMeeting.VMRProvisioned = oldMeeting.VMRProvisioned;
            newMeeting.VMRProvisionedTimestamp = oldMeeting.VMRProvisionedTimestamp;
            newMeeting.VMRDeProvisioned = oldMeeting.VMRDeProvisioned;
            newMeeting.DoNotProvisionVMR = oldMeeting.DoNotProvisionVMR;
            newMeeting.ProvisioningErrorMessageSentToAdmin = oldMeeting.ProvisioningErrorMessageSentToAdmin;
            newMeeting.DeProvisioningErrorMessageSentToAdmin = oldMeeting.DeProvisioningErrorMessageSentToAdmin;
            newMeeting.ExternalId = oldMeeting.ExternalId;
            newMeeting.VMRUniqueId = oldMeeting.VMRUniqueId;
            newMeeting.VMRMetadata = oldMeeting.VMRMetadata;
            newMeeting.VMRName = oldMeeting.VMRName;
            newMeeting.NumericVMRURI = oldMeeting.NumericVMRURI;
            newMeeting.VMRURI = oldMeeting.VMRURI;
            newMeeting.RecordingPath = oldMeeting.RecordingPath;
            newMeeting.StreamingPath = oldMeeting.StreamingPath;
            newMeeting.RecordingID = oldMeeting.RecordingID;
            newMeeting.HostPin = oldMeeting.HostPin;
            newMeeting.GuestPin = oldMeeting.GuestPin;
            newMeeting.HostSecret = oldMeeting.HostSecret;
            newMeeting.GuestSecret = oldMeeting.GuestSecret;
            newMeeting.VMRPoolId = oldMeeting.VMRPoolId;
            
            // Populate dial-in codes
            foreach (var newParticipant in newMeeting.participants)
            {
                // Participants are paired by case-insensitive email, and the first match wins. A
                // new participant with no old counterpart keeps its fetched DialInfo, and old
                // participants missing from the new list are not carried over.
                var existing = oldMeeting.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(newParticipant.EmailAddress));
                if (existing != null)
                {
                    newParticipant.DialInfo = existing.DialInfo;
                }
            }
        }

        private void PopulateWithMigratedData(RecurringMeeting newMeeting, RecurringMeeting oldMeeting)
        {
            // Only these five fields are carried over; everything else on the recurring record
            // stays as fetched.
            newMeeting.FoundURI = oldMeeting.FoundURI;
            newMeeting.GlobalVMRURI = oldMeeting.GlobalVMRURI;
            newMeeting.VmrPoolId = oldMeeting.VmrPoolId;
            newMeeting.GuestPin = oldMeeting.GuestPin;
            newMeeting.HostPin = oldMeeting.HostPin;
        }
        private string GraphIdToEwsId(string cleanGlobalObjectIdFromGraph)
        {
            return cleanGlobalObjectIdFromGraph.Replace("_", "+").Replace("-", "/");
        }

        private string EwsIdToGraphId(string cleanGlobalObjectIdFromGraph)
        {
            return cleanGlobalObjectIdFromGraph.Replace("+", "_").Replace("/", "_");
        }
    }
}
