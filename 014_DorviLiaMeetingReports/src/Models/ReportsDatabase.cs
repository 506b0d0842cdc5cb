/*
 * Builds the PostgreSQL table layouts for reporting: one table of calendar meetings and two child
 * tables, participants and invitees, each linked to a meeting by a calendarmeetingid uuid. Each
 * getter is static and assembles a new TableDefinition from a key map and an ordered column list,
 * giving each column an NpgsqlDbType. The key column is kept apart from Columns and does not
 * appear in the column list. All three tables sit in the synergyreports schema.
 */
using NpgsqlTypes;
using DorviLia.Appliance.Core.Library.Database;

namespace DorviLia.MeetingReports.Models
{
    /// <summary>
    /// Puts table definitions together and gets columns for inserts,
    /// updates and selects.
    /// </summary>
    public class ReportsDatabase
    {
        #region Meeting Table

        /// <summary>
        /// Computed on every access and returns a new dictionary, list and definition each time, so
        /// a caller can change the result without affecting later calls.
        /// </summary>
        public static TableDefinition GetMeetingTableDefinition
        {
            get
            {
                // Single-entry key map that names meetingid as a uuid, matching the Guid meetingid
                // property on CalendarMeeting.
                var key = new Dictionary<string, NpgsqlDbType>() { { "meetingid", NpgsqlDbType.Uuid } };
                // createddate and modifieddate have no same-named property on CalendarMeeting,
                // unlike legacycreateddate and legacymodifieddate, which match LegacyCreatedDate
                // and LegacyModifiedDate.
                var columns = new List<TableDefinition.ColumnDefinition>()
                {
                    new() { ColumnName = "hash", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "fullpath", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "filename", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "uri", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "url", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "MeetingTitle", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "subject", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "starttime", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "endtime", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "Location", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "IsRecurring", ColumnType = NpgsqlDbType.Boolean },
                    new() { ColumnName = "CalendarOrigin", ColumnType = NpgsqlDbType.Integer },
                    new() { ColumnName = "OrganizerDomain", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "organizer_email", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "organizer_lastname", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "organizer_firstname", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "IsOrganizerExternal", ColumnType = NpgsqlDbType.Boolean },
                    new() { ColumnName = "cleanGlobalObjectId", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "RecurringInstanceIndex", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "AppointmentSequenceNumber", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "isprivate", ColumnType = NpgsqlDbType.Boolean },
                    new() { ColumnName = "createddate", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "modifieddate", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "legacycreateddate", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "legacymodifieddate", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "meetingtype", ColumnType = NpgsqlDbType.Integer }
                };

                // Table calendarmeeting; the participants and invitees tables refer to its
                // meetingid key through calendarmeetingid.
                TableDefinition tableDefinition = new() { SchemaName = "synergyreports", TableName = "calendarmeeting", KeyDefinition = key, Columns = columns };

                return tableDefinition;
            }
        }

        #endregion

        #region Participants Table

        /// <summary>
        /// Built the same way as the meeting table, with a new instance on each access.
        /// </summary>
        public static TableDefinition GetParticipantsTableDefinition
        {
            get
            {
                // The key is a bigint autoid rather than a meeting id, so one meeting can have
                // many participant rows.
                var key = new Dictionary<string, NpgsqlDbType>() { { "autoid", NpgsqlDbType.Bigint } };
                // calendarmeetingid comes first and is typed uuid to match
                // calendarmeeting.meetingid, and the participant fields that follow store both
                // startTime and endtime as TimestampTz.
                var columns = new List<TableDefinition.ColumnDefinition>()
                {
                    new() { ColumnName = "calendarmeetingid", ColumnType = NpgsqlDbType.Uuid },
                    new() { ColumnName = "resourceId", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "displayName", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "emailAddress", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "startTime", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "endtime", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "roomsize", ColumnType = NpgsqlDbType.Integer },
                    new() { ColumnName = "needsgateway", ColumnType = NpgsqlDbType.Boolean },
                    new() { ColumnName = "gatewayid", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "createddate", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "modifieddate", ColumnType = NpgsqlDbType.TimestampTz }
                };

                TableDefinition tableDefinition = new() { SchemaName = "synergyreports", TableName = "participants", KeyDefinition = key, Columns = columns };

                return tableDefinition;
            }
        }

        #endregion

        #region Invitees Table

        /// <summary>
        /// Same pattern again, for the invitees child table.
        /// </summary>
        public static TableDefinition GetInviteesTableDefinition
        {
            get
            {
                // A bigint autoid key, as for participants, so several invitees can share one
                // meeting.
                var key = new Dictionary<string, NpgsqlDbType>() { { "autoid", NpgsqlDbType.Bigint } };
                // Holds the name, email, organizer flag and configured-room flag, plus creation
                // and modification timestamps, and links each row to its meeting by
                // calendarmeetingid.
                var columns = new List<TableDefinition.ColumnDefinition>()
                {
                    new() { ColumnName = "calendarmeetingid", ColumnType = NpgsqlDbType.Uuid },
                    new() { ColumnName = "fullname", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "email", ColumnType = NpgsqlDbType.Text },
                    new() { ColumnName = "isorganizer", ColumnType = NpgsqlDbType.Boolean },
                    new() { ColumnName = "isconfiguredroom", ColumnType = NpgsqlDbType.Boolean },
                    new() { ColumnName = "createddate", ColumnType = NpgsqlDbType.TimestampTz },
                    new() { ColumnName = "modifieddate", ColumnType = NpgsqlDbType.TimestampTz }
                };

                // Table invitees, in the same synergyreports schema.
                TableDefinition tableDefinition = new() { SchemaName = "synergyreports", TableName = "invitees", KeyDefinition = key, Columns = columns };

                return tableDefinition;
            }
        }

        #endregion
    }
}
