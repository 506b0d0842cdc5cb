/*
 * Stores recurring meetings as JSON documents in synergyjoin.LegacyDbStructure rows whose location
 * is 'RecurringMeetings', each keyed by a path built from the meeting's unique global id. Lookups
 * query inside the jsonb content, either by UniqueGlobalMeetingId or by membership in
 * RecurringMasterUniqueIds, and deserialize with Newtonsoft.Json. Most operations have an overload
 * that takes an open connection, so callers can run several steps on one connection, and an
 * overload that opens and disposes its own. Deletes copy the row into LegacyDbStructureArchive
 * first, and upserts skip the rewrite when the content hash is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;
using DorviLia.Database.Backend;
using DorviLia.SMS.Library.Models;
using MeetingManagerDiskOperations = DorviLia.SMS.Library.MeetingManagerDiskOperations;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class RecurringMeetingRepository
    {
        /// <summary>
        /// Both set once in the constructor and shared by every method.
        /// </summary>
        IDbConnectionFactory DbConnectionFactory { get; }
        DBScriptTransformer DbScriptTransformer { get; }

        public RecurringMeetingRepository(
            IDbConnectionFactory dbConnectionFactory,
            DBScriptTransformer dbScriptTransformer)
        {
            DbConnectionFactory = dbConnectionFactory;
            DbScriptTransformer = dbScriptTransformer;
        }

        public RecurringMeeting GetRecurringMeetingByUniqueGlobalMeetingId(string uniqueGlobalMeetingId)
        {
            // Get an IDbConnection from the factory
            using (var db = DbConnectionFactory.GetDbConnection())
            {
                return GetRecurringMeetingByUniqueGlobalMeetingId(db, uniqueGlobalMeetingId);
            }
        }

        /// <summary>
        /// Uses the caller's connection and leaves it open. QuerySingleOrDefault returns null for
        /// no match and throws if more than one row holds the same UniqueGlobalMeetingId.
        /// </summary>
        public RecurringMeeting GetRecurringMeetingByUniqueGlobalMeetingId(IDbConnection db, string uniqueGlobalMeetingId)
        {
            string query = @"
                SELECT content FROM synergyjoin.LegacyDbStructure
                WHERE location = 'RecurringMeetings' AND content->>'UniqueGlobalMeetingId' = @uniqueGlobalMeetingId";
            query = DbScriptTransformer.Transform(query);

            var result = db.QuerySingleOrDefault<string>(query, new { uniqueGlobalMeetingId });

            if (result == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<RecurringMeeting>(result);
        }

        /// <summary>
        /// The jsonb ? operator matches when the id is a top-level string element of
        /// RecurringMasterUniqueIds; for example, ["a","b"] matches "b". More than one matching row
        /// throws, as in the lookup above.
        /// </summary>
        public RecurringMeeting GetRecurringMeetingByRecurringMasterId(IDbConnection db, string recurringMasterId)
        {
            string query = @"
                SELECT content FROM synergyjoin.LegacyDbStructure
                WHERE location = 'RecurringMeetings' AND content->'RecurringMasterUniqueIds' ? @recurringMasterId";
            query = DbScriptTransformer.Transform(query);

            var result = db.QuerySingleOrDefault<string>(query, new { recurringMasterId });

            if (result == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<RecurringMeeting>(result);
        }

        /// <summary>
        /// Counts rows in SQL without deserializing any content.
        /// </summary>
        public int GetCount()
        {
            using (var db = DbConnectionFactory.GetDbConnection())
            {
                string query = @"
                    SELECT COUNT(*)
                    FROM synergyjoin.legacydbstructure
                    WHERE location = 'RecurringMeetings'";
                query = DbScriptTransformer.Transform(query);

                int count = db.QuerySingle<int>(query);

                return count;
            }
        }

        public List<RecurringMeeting> GetAll()
        {
            using (var db = DbConnectionFactory.GetDbConnection())
            {
                string query = @"
                SELECT content FROM synergyjoin.LegacyDbStructure
                WHERE location = 'RecurringMeetings'";
                query = DbScriptTransformer.Transform(query);

                // All rows are buffered, then each JSON document is deserialized in turn.
                return db.Query<string>(query, buffered: true).Select(x => JsonConvert.DeserializeObject<RecurringMeeting>(x)).ToList();
            }
        }

        public void Delete(string uniqueGlobalMeetingId)
        {
            using (var db = DbConnectionFactory.GetDbConnection())
            {
                Delete(db, uniqueGlobalMeetingId);
            }
        }

        /// <summary>
        /// Archives before deleting so the content still exists to copy. The archive upsert on
        /// fullpath overwrites any earlier archived copy, so the archive keeps only the latest
        /// deleted version per path. An id with no row makes both statements affect nothing.
        /// </summary>
        public void Delete(IDbConnection db, string uniqueGlobalMeetingId)
        {
            string archiveQuery = @"
                INSERT INTO synergyjoin.LegacyDbStructureArchive (fullpath, location, content, created, modified, hash)
                SELECT fullpath, location, content, now(), now(), hash FROM synergyjoin.LegacyDbStructure 
                WHERE location = 'RecurringMeetings' AND content->>'UniqueGlobalMeetingId' = @uniqueGlobalMeetingId
                ON CONFLICT (fullpath) DO UPDATE SET content = excluded.content, hash = excluded.hash, modified = now()";
            db.Execute(archiveQuery, new { uniqueGlobalMeetingId });

            string deleteQuery = @"
                DELETE FROM synergyjoin.LegacyDbStructure
                WHERE location = 'RecurringMeetings' AND content->>'UniqueGlobalMeetingId' = @uniqueGlobalMeetingId";
            deleteQuery = DbScriptTransformer.Transform(deleteQuery);
            db.Execute(deleteQuery, new { uniqueGlobalMeetingId });
        }

        public void Upsert(RecurringMeeting recurringMeeting)
        {
            // Insert or update the recurring meeting into the database
            using (var db = DbConnectionFactory.GetDbConnection())
            {
                Upsert(db, recurringMeeting);
            }
        }

        /// <summary>
        /// The conflict key is fullpath, not the id inside the JSON. A null UniqueGlobalMeetingId
        /// throws at ToString before any database call.
        /// </summary>
        public void Upsert(IDbConnection db, RecurringMeeting recurringMeeting)
        {
            string databaseRoot = FileBackend.GetDatabaseRoot();
            var fullpath = FileBackend.Combine(databaseRoot, "RecurringMeetings", MeetingManagerDiskOperations.RemoveAlphaNumericCharacters(recurringMeeting.UniqueGlobalMeetingId.ToString()));

            // Upsert into the database
            string query = @"
                INSERT INTO synergyjoin.legacydbstructure
                (
                    fullpath,
                    location,
                    content,
                    created,
                    modified,
                    hash
                )
                VALUES(@fullpath, 'RecurringMeetings', @content::jsonb, @created, @modified, @hash)
                ON CONFLICT (fullpath) DO UPDATE SET content = excluded.content, modified = excluded.modified, hash = excluded.hash WHERE synergyjoin.legacydbstructure.hash <> excluded.hash";
            query = DbScriptTransformer.Transform(query);

            string serializedContent = JsonConvert.SerializeObject(recurringMeeting);

            using (SHA384 hasher = SHA384.Create())
            {
                // SHA-384 of the UTF-8 JSON gives 48 bytes, written as 96 uppercase hex characters
                // once the dashes are removed. An identical re-save fails the conflict WHERE, so
                // modified is left unchanged; created is written only on first insert.
                string hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(serializedContent))).Replace("-", "");

                db.Execute(query, new
                {
                    fullpath = fullpath,
                    content = serializedContent,
                    created = DateTime.UtcNow,
                    modified = DateTime.UtcNow,
                    hash = hash
                });
            }
        }
    }
}
