using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Models;
using DorviLia.Database.Backend;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database.Repositories
{
    /// <summary>
    /// Rows live in legacydbstructure under location 'postInitalInvitees'. The string is spelled
    /// the same in every query here, and a change to one must be made to all, or existing rows
    /// become invisible to the reads.
    /// </summary>
    public class PostInitialInviteesRepository
    {
        private readonly IDbConnectionFactory dbConnectionFactory;

        public PostInitialInviteesRepository(IDbConnectionFactory dbConnectionFactory)
        {
            this.dbConnectionFactory = dbConnectionFactory;
        }

        public List<PostInitialInvitees> GetAll()
        {
            // Note: these previously looked at the file store. However, the files doesn't seem to get removed when the
            // contact is removed. Therefore, switching to use SQL where the records get removed when there are no 
            // longer any instances
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"
                SELECT content
                FROM synergyjoin.legacydbstructure
                WHERE location = 'postInitalInvitees'";

                // Each row's JSON content is deserialized as a whole PostInitialInvitees entry.
                return db.Query<string>(query, buffered: true).Select(x => JsonConvert.DeserializeObject<PostInitialInvitees>(x)).ToList();
            }
        }

        public PostInitialInvitees GetForMeeting(string meetingid)
        {
            // Note: these previously looked at the file store. However, the files doesn't seem to get removed when the
            // contact is removed. Therefore, switching to use SQL where the records get removed when there are no 
            // longer any instances
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                string query = @"
                SELECT content
                FROM synergyjoin.legacydbstructure
                WHERE location = 'postInitalInvitees'
                AND content->>'meetingId' = @meetingid";

                // Returns the first match only, or null when the meeting has no entry.
                var content = db.QueryFirstOrDefault<string>(query, new { meetingid });
                return content != null ? JsonConvert.DeserializeObject<PostInitialInvitees>(content) : null;
            }
        }

        /// <summary>
        /// Replaces the whole stored entry for the meeting. The caller's invitee objects are
        /// changed in place to carry postInitInvInvitedBy.
        /// </summary>
        public void Save(string meetingId, List<PostInitialInvitee> postInitInvitees, string postInitInvInvitedBy)
        {
            PostInitialInvitees combinedEntry = new PostInitialInvitees();
            combinedEntry.meetingId = meetingId;

            // Add the invitedby to each
            List<PostInitialInvitee> list = new List<PostInitialInvitee>();

            foreach (PostInitialInvitee invitee in postInitInvitees)
            {
                invitee.PostInitInvInvitedBy = postInitInvInvitedBy;
                list.Add(invitee);
            }

            combinedEntry.AddPostInitInviteesList(list);

            // Compute path of DB file stored on disk
            string databaseRoot = FileBackend.GetDatabaseRoot();
            // fullpath is the conflict key, so there is one row per meeting id.
            var fullpath = FileBackend.Combine(databaseRoot, "postInitalInvitees", meetingId);

            // Assemble the data we want to save into a string and pass it into the database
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
                VALUES(@fullpath, 'postInitalInvitees', @content::jsonb, @created, @modified, @hash)
                ON CONFLICT (fullpath) DO UPDATE SET content = excluded.content, modified = excluded.modified, hash = excluded.hash WHERE synergyjoin.legacydbstructure.hash <> excluded.hash";

            string serializedContent = JsonConvert.SerializeObject(combinedEntry);
            using (SHA384 hasher = SHA384.Create())
            {
                // SHA-384 gives 48 bytes, written as 96 uppercase hex characters once the dashes
                // are removed. An equal hash fails the DO UPDATE condition, so an unchanged entry
                // keeps its old modified time.
                string hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(serializedContent))).Replace("-", "");

                using (var db = dbConnectionFactory.GetDbConnection())
                {
                    // created is used only on insert; a conflicting update keeps the original
                    // value.
                    db.Execute(query, new { fullpath = fullpath, content = serializedContent, created = System.DateTime.UtcNow, modified = System.DateTime.UtcNow, hash = hash });
                }
            }
        }

        /// <summary>
        /// Existing invitees are kept as given. A new invitee is added only when no existing one
        /// has the same Email, compared case-sensitively. Duplicates within the new list itself are
        /// all added.
        /// </summary>
        public void Update(string meetingId, List<PostInitialInvitee> newPostInitInvitees, List<PostInitialInvitee> existingPostInitInvitees, string postInitInvInvitedBy)
        {
            // The cleaned id is used as both the JSON meetingId and the path key, so GetForMeeting
            // finds this entry only when given the same cleaned form.
            string cleanMeetingId = MeetingManagerDiskOperations.RemoveAlphaNumericCharacters(meetingId);

            PostInitialInvitees combinedEntry = new PostInitialInvitees();
            combinedEntry.meetingId = cleanMeetingId;

            // Combine the two
            List<PostInitialInvitee> postInitInvitees = new List<PostInitialInvitee>();
            postInitInvitees.AddRange(existingPostInitInvitees);

            // Add the requested list
            foreach (PostInitialInvitee inv in newPostInitInvitees)
            {
                if (existingPostInitInvitees.Find(i => i.Email.Equals(inv.Email)) == null)
                {
                    inv.PostInitInvInvitedBy = postInitInvInvitedBy;
                    postInitInvitees.Add(inv);
                }
            }

            // Existing invitees are stored first, then the new ones in request order.
            combinedEntry.AddPostInitInviteesList(postInitInvitees);

            // Compute path of DB file stored on disk
            string databaseRoot = FileBackend.GetDatabaseRoot();
            var fullpath = FileBackend.Combine(databaseRoot, "postInitalInvitees", cleanMeetingId);

            // Assemble the data we want to save into a string and pass it into the database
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
                VALUES(@fullpath, 'postInitalInvitees', @content::jsonb, @created, @modified, @hash)
                ON CONFLICT (fullpath) DO UPDATE SET content = excluded.content, modified = excluded.modified, hash = excluded.hash WHERE synergyjoin.legacydbstructure.hash <> excluded.hash";

            string serializedContent = JsonConvert.SerializeObject(combinedEntry);

            using (SHA384 hasher = SHA384.Create())
            {
                string hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(serializedContent))).Replace("-", "");

                // Save those to the database
                using (var db = dbConnectionFactory.GetDbConnection())
                {
                    db.Execute(query, new { fullpath = fullpath, content = serializedContent, created = System.DateTime.UtcNow, modified = System.DateTime.UtcNow, hash = hash });
                }
            }
        }
    }
}
