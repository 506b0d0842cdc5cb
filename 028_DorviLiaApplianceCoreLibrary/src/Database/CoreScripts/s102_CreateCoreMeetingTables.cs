/*
 * Defines one repeatable script that builds the meeting schema: a meeting table, child tables for
 * external identifiers and per-participant entrypoints that cascade-delete with their meeting, and
 * three seeded lookup tables. When a legacy telvaro.meetingentrypoint table is present, the script
 * moves its primary entrypoints and then drops it, so the move happens only once. The meeting key
 * defaults to uuid_generate_v4, which comes from the uuid-ossp extension that
 * s101_CreateExtensions creates.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    /// <summary>
    /// The view meeting_with_entrypoints is dropped on every run and is not recreated by this
    /// script. The separate index on externalmeetingidentifier serves lookups by external id alone,
    /// which the composite primary key cannot serve because meeting_autoid leads it.
    /// </summary>
    public class s102_CreateCoreMeetingTables : SimpleScriptBase
    {
        /// <summary>
        /// Shares id 102 with s102_DropExtensions, which is declared next to the extension script.
        /// </summary>
        public override int Id { get { return 102; } }
        public override string Name { get { return nameof(s102_CreateCoreMeetingTables); } }

        /// <summary>
        /// Targets the main application database, as s101_CreateCoreTables does.
        /// </summary>
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;

        /// <summary>
        /// A rerun reapplies the lookup seeds. The ADD COLUMN statements do nothing when the
        /// columns already exist.
        /// </summary>
        public override bool IsRepeatable { get { return true; } }

        public s102_CreateCoreMeetingTables(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        /// <summary>
        /// Lookup rows are upserted with ON CONFLICT (id) DO UPDATE, so a rerun resets existing ids
        /// to the listed names. Ids absent from the lists are never deleted, and matchingruletype
        /// skips 9 and 14. Deleting a meeting removes its identifier and entrypoint rows through ON
        /// DELETE CASCADE. The entrypoint key (meeting_autoid, participantalias) allows one
        /// meeting-level row per meeting, which the legacy migration writes with participantalias
        /// ''. That migration casts meeting_autoid to uuid, and ON CONFLICT DO NOTHING keeps any
        /// row already stored for the same key.
        /// </summary>
        protected override string Script =>
            @"

 CREATE TABLE IF NOT EXISTS telvaro.meeting
 (
     autoid uuid DEFAULT uuid_generate_v4(),
     created timestamp with time zone NOT NULL DEFAULT now(),
     updated timestamp with time zone NOT NULL DEFAULT now(),
     starttime timestamp with time zone,
     recordingpath text,
     recordingid text,
     meetingtitle text,
     endtime timestamp with time zone,
     basicmeetingtype int,
     basicmeetingtypename text,
     matchingruletype int,
     matchingrulecategorytype int,
     matchingrulecategoryname text,
     appointmentmarkedprivate boolean,
     appointmentisallday boolean,
     streamingpath text,
     isOrganizerExternal boolean DEFAULT false,
     isRemovedFromCalendar boolean DEFAULT false,
     PRIMARY KEY (autoid)
 );
 COMMENT ON TABLE telvaro.meeting IS 'meetingdata used by Alfred(Butler service)';
 CREATE INDEX IF NOT EXISTS meeting_start_idx ON telvaro.meeting (starttime);

 CREATE TABLE IF NOT EXISTS telvaro.externalmeetingidentifier
 (
     meeting_autoid uuid NOT NULL,
     created timestamp with time zone NOT NULL DEFAULT now(),
     updated timestamp with time zone NOT NULL DEFAULT now(),
     externalmeetingsource text NOT NULL,
     externalmeetingidentifier text NOT NULL,
     CONSTRAINT externalmeetingidentifier_pkey PRIMARY KEY (meeting_autoid, externalmeetingsource, externalmeetingidentifier),
     CONSTRAINT meeting_fk FOREIGN KEY (meeting_autoid)
         REFERENCES telvaro.meeting (autoid) MATCH SIMPLE
         ON UPDATE NO ACTION
         ON DELETE CASCADE
 );
 COMMENT ON TABLE telvaro.externalmeetingidentifier IS 'Stores primarykeys that external (Exchange, Zoom, Teams++) and internal systems (Join, Control++) have for a meeting.';

 CREATE INDEX IF NOT EXISTS idx_externalmeetingidentifier_externalmeetingidentifier ON telvaro.externalmeetingidentifier(externalmeetingidentifier);

 CREATE TABLE IF NOT EXISTS telvaro.basicmeetingtype
 (
     id int NOT NULL PRIMARY KEY,
     name text NOT NULL
 );

 INSERT INTO telvaro.basicmeetingtype
 VALUES
     (-1, 'Other'),
     (0, ''),
     (1, 'Local Meeting'),
     (2, 'One Time VMR'),
     (3, 'Pre Provisioned VMR'),
     (4, 'Static VMR'),
     (5, 'Skype For Business'),
     (6, 'Microsoft Teams'),
     (7, 'Zoom'),
     (8, 'BlueJeans'),
     (9, 'Google Meet'),
     (10, 'Cisco Webex'),
     (11, 'Regex'),
     (12, 'Unclassified'),
     (13, 'MSTeamsPersonal')
 ON CONFLICT (id) DO UPDATE SET name = excluded.name;

 CREATE TABLE IF NOT EXISTS telvaro.matchingruletype
 (
   id int NOT NULL PRIMARY KEY,
   name text NOT NULL
 );

 INSERT INTO telvaro.matchingruletype
      VALUES
       (0, 'Skype_URI_in_Headers'),
       (1, 'Skype_URI_in_Body'),
       (2, 'Regex_Rule'),
       (3, 'Teams_URI_in_Headers'),
       (4, 'Teams_URI_in_Body'),
       (5, 'Hangout_Meet'),
       (6, 'Skype_URI_in_Body_Limited'),
       (7, 'Teams_URI_in_Body_Limited'),
       (8, 'Join_Internal'),
       (10, 'Zoom_in_header'),
       (11, 'Zoom_in_body'),
       (12, 'Webex_in_header'),
       (13, 'Webex_in_body'),
       (15, 'OneTimeVmr_uriPattern'),
       (16, 'PreProvisionedVmr_uriPattern'),
       (17, 'GoogleHangoutMeet_fromEntrypoints'),
       (18, 'BlueJeans_in_body'),
       (19, 'GoogleHangoutMeet_fromApi')
     ON CONFLICT (id) DO UPDATE SET name = excluded.name;

 CREATE TABLE IF NOT EXISTS telvaro.categorytype
 (
     id int NOT NULL PRIMARY KEY,
     name text NOT NULL
 );

 INSERT INTO telvaro.categorytype
 VALUES
     (0, 'InternalSynergyRules'),
     (1, 'VmrRules'),
     (2, 'CustomerRules')
 ON CONFLICT (id) DO UPDATE SET name = excluded.name;

 DROP VIEW IF EXISTS telvaro.meeting_with_entrypoints;

 CREATE TABLE IF NOT EXISTS telvaro.meetingparticipantentrypoint
 (
   meeting_autoid UUID NOT NULL,
   participantalias TEXT,
   created TIMESTAMP WITH TIME ZONE NOT NULL DEFAULT now(),
   updated TIMESTAMP WITH TIME ZONE NOT NULL DEFAULT now(),
   uri TEXT,
   videoconferenceid TEXT,
   videoconferencepassword TEXT,
   url TEXT,
   meetingid TEXT,
   meetingpassword TEXT,
   dorviliatokenuri TEXT,
   basicmeetingtype integer NOT NULL,
   additionaldata jsonb,
   PRIMARY KEY(meeting_autoid, participantalias),
   CONSTRAINT meetingparticipantentrypoint_meeting_fk FOREIGN KEY (meeting_autoid)
             REFERENCES telvaro.meeting (autoid) MATCH SIMPLE
             ON UPDATE NO ACTION
             ON DELETE CASCADE
 );
 COMMENT ON TABLE telvaro.meetingparticipantentrypoint IS 'Last matched entrypoints for each participant. And one meeting entrypoints row where participantalias is null.';
 CREATE INDEX IF NOT EXISTS idx_meetingparticipantentrypoint_url2uri ON telvaro.meetingparticipantentrypoint(url,uri);
 ALTER TABLE telvaro.meetingparticipantentrypoint ADD COLUMN IF NOT EXISTS meetingid text;
 ALTER TABLE telvaro.meetingparticipantentrypoint ADD COLUMN IF NOT EXISTS meetingpassword text;

 -- Migration of primary entrypoints from the old telvaro.meetingentrypoint to telvaro.meetingparticipantentrypoint as the meeting entrypoints (=truths). Delete in future versions.
 DO $$
 begin
 IF EXISTS (SELECT * FROM information_schema.tables WHERE table_name = 'meetingentrypoint' and table_schema = 'telvaro') THEN
   INSERT INTO telvaro.meetingparticipantentrypoint
   (meeting_autoid, participantalias, uri, url, videoconferenceid, videoconferencepassword, basicmeetingtype)
   SELECT 	meeting_autoid::uuid, '', uri, url, videoconferenceid, videoconferencepassword, basicmeetingtype
   FROM telvaro.meetingentrypoint mep
   WHERE isprimaryentrypoint = true
   ON CONFLICT DO NOTHING;

   DROP TABLE IF EXISTS telvaro.meetingentrypoint;
   DROP TABLE IF EXISTS telvaro.matchingruleversions;
 END IF;
 end $$;";
    }
}
