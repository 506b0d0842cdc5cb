/*
 * Builds the main store of JSON documents, synergyjoin.legacydbstructure, keyed by fullpath, plus
 * an archive table with the same six base columns, and defines two read views over the main table.
 * The Script text is the whole migration, and the properties around it give its number, name,
 * target database and whether it may run again. Rows with an empty location are read as scheduled
 * meetings and rows with location 'RecurringMeetings' as recurring series. Other scripts in this
 * folder (s110, s112, s114, s115) fill or query the extracted columns that this script adds.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s100_CreateLegacyFileTable : SimpleScriptBase
    {

        /// <summary>
        /// Kept equal to the number in the class name, and each script in this folder returns a
        /// different number.
        /// </summary>
        public override int Id
        {
            get { return 100; }
        }

        public override string Name
        {
            get { return "s100_CreateLegacyFileTable"; }

        }

        /// <summary>
        /// Marked repeatable because every statement is guarded by IF EXISTS or IF NOT EXISTS, uses
        /// CREATE OR REPLACE, or is a drop followed by a create. A second run against a migrated
        /// database only adds what is missing and rebuilds the two views.
        /// </summary>
        public override bool IsRepeatable
        {
            get
            {
                return true;
            }
        }

        public override DatabasetypeEnum Databasetype
        {
            get { return DatabasetypeEnum.MainApplicationDB; }
        }

        /// <summary>
        /// Unquoted identifiers fold to lower case in PostgreSQL, so LegacyDbStructure and
        /// legacydbstructure name the same table. Columns are added with ADD COLUMN IF NOT EXISTS
        /// after the CREATE, so a table made with only the six base columns gains them. The two
        /// boolean columns are NOT NULL DEFAULT false, so existing rows read false. The LastSyncGen
        /// index casts content-&gt;'LastSyncGen' to integer on every insert and update. A missing
        /// key yields NULL and is accepted, but a JSON string or JSON null in that key makes the
        /// write fail.
        /// </summary>
        protected override string Script
        {
            // The partial indexes (location = 'RecurringMeetings', usesgateway = true,
            // incompatibilitychecked = false) are only picked for queries whose WHERE clause
            // implies the same condition. lowercase_array has to stay IMMUTABLE, because
            // PostgreSQL only accepts immutable functions in index expressions. A query must call
            // synergyjoin.lowercase_array(participantemails) in the same form to use the GIN
            // index. For a NULL or empty array, array_agg returns NULL, so such rows add no keys.
            // In the GIST range index, a NULL endtime makes the range unbounded on that side.
            get
            {
                // Both views are dropped and recreated on each run, because CREATE OR REPLACE VIEW
                // cannot remove or reorder columns, and a DROP VIEW without CASCADE fails if
                // another view depends on them. ScheduledMeetingsView pairs each meeting row with
                // every element of its participants array and groups by the primary key fullpath,
                // which lets the other columns appear ungrouped. string_agg joins the EmailAddress
                // values, so participants a and b give 'a,b'. A row with no participants element
                // produces no view row. ORDER BY starttime names the output column read from
                // content->'meeting'.
                return @"
            DROP TABLE IF EXISTS synergyjoin.legacydbstructure_old_ews CASCADE;

            CREATE TABLE IF NOT EXISTS synergyjoin.LegacyDbStructure
            (
                fullpath text PRIMARY KEY,
                location text,
                content jsonb,
                created timestamptz,
                modified timestamptz,
                hash text
            );

            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS starttime timestamptz NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS endtime timestamptz NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS id text NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS participantemails text[] NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS usesgateway bool NOT NULL DEFAULT false;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS participantuniqueids text[] NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS nativeid text NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS incompatibilitychecked bool NOT NULL DEFAULT false;

            CREATE INDEX IF NOT EXISTS legacydbstructure_partid_idx ON synergyjoin.legacydbstructure USING GIN (participantuniqueids);

            CREATE INDEX IF NOT EXISTS legacydbstructure_nativeid_idx ON synergyjoin.legacydbstructure (nativeid);

            CREATE INDEX IF NOT EXISTS legacydbstructure_location_idx ON synergyjoin.LegacyDbStructure (location);

            CREATE INDEX IF NOT EXISTS legacydbstructure_LastSyncGen_idx ON synergyjoin.legacydbstructure USING btree ((((content -> 'LastSyncGen'::text))::integer));

            CREATE INDEX IF NOT EXISTS legacydbstructure_start_end_range_idx ON synergyjoin.legacydbstructure USING GIST (TSTZRANGE(starttime, endtime));

            CREATE INDEX IF NOT EXISTS legacydbstructure_rec_ugmid_idx ON synergyjoin.legacydbstructure ((content->>'UniqueGlobalMeetingId')) WHERE location = 'RecurringMeetings';

            CREATE INDEX IF NOT EXISTS legacydbstructure_rec_rmuid_idx ON synergyjoin.legacydbstructure USING GIN ((content->'RecurringMasterUniqueIds')) WHERE location = 'RecurringMeetings';

            -- todo: drop this one once we have made everything use the id column
            CREATE INDEX IF NOT EXISTS legacydbstructure_id ON synergyjoin.legacydbstructure ((content->>'Id'));

            CREATE INDEX IF NOT EXISTS legacydbstructure_id_idx ON synergyjoin.legacydbstructure (id);

            CREATE INDEX IF NOT EXISTS legacydbstructure_cgoid ON synergyjoin.legacydbstructure ((content->'meeting'->>'cleanGlobalObjectId'));

            CREATE INDEX IF NOT EXISTS legacydbstructure_usesgateway_idx ON synergyjoin.legacydbstructure (usesgateway) WHERE usesgateway = true;

            CREATE INDEX IF NOT EXISTS legacydbstructure_incompatibilitychecked_idx ON synergyjoin.legacydbstructure (incompatibilitychecked) WHERE incompatibilitychecked = false;

            -- Replaced by legacydbstructure_participantemails_lowercase_gin_idx
            DROP INDEX IF EXISTS synergyjoin.legacydbstructure_participantemails_gin_idx;

            CREATE OR REPLACE FUNCTION synergyjoin.lowercase_array(arr text[])
            RETURNS text[] AS $$
            BEGIN
                RETURN (
                    SELECT array_agg(lower(x))
                    FROM unnest(arr) AS x
                );
            END;
            $$ LANGUAGE plpgsql IMMUTABLE;

            CREATE INDEX IF NOT EXISTS legacydbstructure_participantemails_lowercase_gin_idx ON synergyjoin.legacydbstructure USING GIN (synergyjoin.lowercase_array(participantemails));

            CREATE INDEX IF NOT EXISTS legacydbstructure_duration_idx ON synergyjoin.legacydbstructure ((endtime - starttime));

            CREATE INDEX IF NOT EXISTS legacydbstructure_incompatibility_location_idx ON synergyjoin.legacydbstructure (incompatibilitychecked, location);

            CREATE TABLE IF NOT EXISTS synergyjoin.LegacyDbStructureArchive
            (
                fullpath text PRIMARY KEY,
                location text,
                content jsonb,
                created timestamptz,
                modified timestamptz,
                hash text
            );

            CREATE INDEX IF NOT EXISTS legacydbstructure_modified_idx ON synergyjoin.legacydbstructurearchive (modified);


            DROP VIEW IF EXISTS synergyjoin.ScheduledMeetingsView;

            CREATE VIEW synergyjoin.ScheduledMeetingsView AS
            SELECT
            content->'meeting'->>'subject' as subject,
            (content->'meeting'->>'starttime')::timestamptz as starttime,
            (content->'meeting'->>'endtime')::timestamptz as endtime,
            string_agg(participants->>'EmailAddress', ',') as participant_emails,
            content->>'VMRURI' as VMRURI,
            content->>'Id' as Id,
            (content->>'InvitationSentToParticipants')::bool as InvitationSentToParticipants,
            (content->>'InvitationSentToParticipantsAtStartupBuffer')::bool as InvitationSentToParticipantsAtStartupBuffer,
            (content->>'LastConferenEndNotificationSent')::timestamptz as LastConferenEndNotificationSent,
            (content->>'VMRProvisioned')::bool as VMRProvisioned,
            (content->>'VMRProvisionedTimestamp')::timestamptz as VMRProvisionedTimestamp,
            (content->>'VMRDeProvisioned')::bool as VMRDeProvisioned,
            (content->>'DoNotProvisionVMR')::bool as DoNotProvisionVMR,
            (content->>'ProvisioningErrorMessageSentToAdmin')::bool as ProvisioningErrorMessageSentToAdmin,
            (content->>'DeProvisioningErrorMessageSentToAdmin')::bool as DeProvisioningErrorMessageSentToAdmin,
            content->>'ExternalId' as ExternalId,
            content->>'VMRUniqueId' as VMRUniqueId,
            content->>'VMRMetadata' as VMRMetadata,
            content->>'VMRName' as VMRName,
            content->>'NumericVMRURI' as NumericVMRURI,
            content->>'RecordingPath' as RecordingPath,
            content->>'StreamingPath' as StreamingPath,
            content->>'RecordingID' as RecordingID,
            content->>'HostPin' as HostPin,
            content->>'GuestPin' as GuestPin,
            content->>'HostSecret' as HostSecret,
            content->>'GuestSecret' as GuestSecret,
            content->>'VMRPoolId' as VMRPoolId,
            (content->>'IsPreProvisionedVMR')::bool as IsPreProvisionedVMR,
            content->>'participants' as Participants,
            (content->>'ExtendedEndTime')::timestamptz as ExtendedEndTime,
            content->'meeting'->>'LastChange' as LastChange,
            content->'meeting'->>'CalendarOriginId' as CalendarOriginId,
            content->'meeting'->>'iCalUid' as iCalUid,
            content->'meeting'->>'NativeID' as NativeID,
            content->'meeting'->>'cleanGlobalObjectId' as cleanGlobalObjectId,
            content->'meeting'->>'invitebody' as invitebody,
            content->'meeting'->>'organizer_firstname' as organizer_firstname,
            content->'meeting'->>'organizer_lastname' as organizer_lastname,
            content->'meeting'->>'organizer_email' as organizer_email,
            (content->'meeting'->>'isPrivate')::bool as isPrivate,
            (content->'meeting'->>'Deleted')::bool as Deleted,
            content->'meeting'->>'UniqueIdToDelete' as UniqueIdToDelete,
            content->'meeting'->>'FoundURI' as FoundURI,
            (content->'meeting'->>'IsSkypeMeeting')::bool as IsSkypeMeeting,
            (content->'meeting'->>'IsTeamsMeeting')::bool as IsTeamsMeeting,
            content->'meeting'->>'SkypeGRUU' as SkypeGRUU,
            content->'meeting'->>'SkypeURL' as SkypeURL,
            content->'meeting'->>'SkypeConferenceId' as SkypeConferenceId,
            content->'meeting'->>'SkypeOrganizerID' as SkypeOrganizerID,
            content->'meeting'->>'SkypeMeetingID' as SkypeMeetingID,
            content->'meeting'->>'CalendarOriginType' as CalendarOriginType,
            content->'meeting'->>'AppointmentSequenceNumber' as AppointmentSequenceNumber,
            (content->'meeting'->>'URIfoundInMeetingInvite')::bool as URIfoundInMeetingInvite,
            content->'meeting'->>'MeetingVariant' as MeetingVariant,
            (content->'meeting'->>'IsRecurring')::bool as IsRecurring,
            (content->'meeting'->>'RecurringInstanceIndex')::int as RecurringInstanceIndex,
            content->'meeting'->>'MeetingStatus' as MeetingStatus,
            modified,
            created,
            fullpath
            FROM
            synergyjoin.LegacyDbStructure,
            jsonb_array_elements(content->'participants') participants
            WHERE LegacyDbStructure.location = ''
            GROUP BY LegacyDbStructure.fullpath
            ORDER BY starttime;


            DROP VIEW IF EXISTS synergyjoin.RecurringMeetingsView;

            CREATE VIEW synergyjoin.RecurringMeetingsView AS
            SELECT
            content->>'UniqueGlobalMeetingId' as UniqueGlobalMeetingId,
            content->>'MeetingTitle' as Meetingtitle,
            content->>'HostPin' as HostPin,
            content->>'GuestPin' as GuestPin,
            content->>'GlobalVMRURI' as GlobalVMRURI,
            content->>'FoundURI' as FoundURI,
            content->>'VmrPoolId' as VmrPoolId,
            content->>'AppointmentSequenceNumber' as AppointmentSequenceNumber,
            content->>'RecurringMasterUniqueIds' as RecurringMasterUniqueIds,
            content->>'RecurringInfo' as RecurringInfo,
            modified,
            created,
            fullpath
            FROM synergyjoin.legacydbstructure
            WHERE location = 'RecurringMeetings';
";
            }
        }

        /// <summary>
        /// The bootstrap data goes straight to SimpleScriptBase, and this class keeps no state of
        /// its own.
        /// </summary>
        public s100_CreateLegacyFileTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
