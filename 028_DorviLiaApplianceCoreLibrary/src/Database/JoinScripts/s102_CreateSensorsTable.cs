/*
 * Creates the sensor tables: raw readings in SensorData, one analysis result per id in
 * AnalyzedSensorData, and per-meeting unbooking state in UnbookRoomCandidates, each tied to a
 * calendar and a scheduled meeting by text ids. Every statement is guarded with IF NOT EXISTS, so
 * a rerun only adds missing tables, indexes and columns.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s102_CreateSensorsTable : SimpleScriptBase
    {

        public override int Id
        {
            get { return 102; }
        }

        public override string Name
        {
            get { return "s102_CreateSensorsTable"; }

        }

        public override DatabasetypeEnum Databasetype
        {
            get { return DatabasetypeEnum.MainApplicationDB; }
        }

        public override bool IsRepeatable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The UNIQUE constraint on SensorData allows one reading per sensor, time and type. A
        /// second insert of ('s1', 10:00, 'co2') fails, while a different type at the same time is
        /// stored. The (calendarid, created) indexes put calendarid first, so they help lookups by
        /// calendar, or by calendar and creation time, but not by created alone.
        /// </summary>
        protected override string Script
        {
            get
            {
                // UnbookRoomCandidates holds at most one row per calendar and scheduled meeting
                // through its composite primary key. The boolean columns added afterwards are NOT
                // NULL DEFAULT false, so rows that already exist read false, and the timestamp
                // columns added with them are nullable.
                return @"
            CREATE TABLE IF NOT EXISTS synergyjoin.SensorData
            (
                sensorid text NOT NULL,
                sensortime timestamptz NOT NULL,
                sensortype text NOT NULL,
                value text NOT NULL,
                calendarid text,
                scheduledmeetingid text,
                created timestamptz NOT NULL,
                CONSTRAINT id_time_type_unique UNIQUE(sensorid, sensortime, sensortype)
            );

            CREATE INDEX IF NOT EXISTS sensordata_sensortime_idx ON synergyjoin.SensorData (sensortime);
            CREATE INDEX IF NOT EXISTS sensordata_calendarid_created_idx ON synergyjoin.SensorData (calendarid, created);
            
            ALTER TABLE synergyjoin.SensorData ADD COLUMN IF NOT EXISTS valuekind text;

            CREATE TABLE IF NOT EXISTS synergyjoin.AnalyzedSensorData
            (
                id text PRIMARY KEY,
                analyzeresult text NOT NULL,
                calendarid text,
                scheduledmeetingid text,
                created timestamptz NOT NULL,
                updated timestamptz NOT NULL
            );
            
            CREATE INDEX IF NOT EXISTS analyzedsensordata_created_idx ON synergyjoin.AnalyzedSensorData (created);
            CREATE INDEX IF NOT EXISTS idx_analyzedsensordata_calendarid_created ON synergyjoin.AnalyzedSensorData (calendarid, created);

            CREATE TABLE IF NOT EXISTS synergyjoin.UnbookRoomCandidates
            (
                calendarid text NOT NULL,
                scheduledmeetingid text NOT NULL,
                isorganizernotified bool NOT NULL,
                organizernotifiedtime timestamptz,
                rejecttime timestamptz,
                rejecttoken text,
                isrejected bool NOT NULL,
                isunbooked bool NOT NULL,
                unbookedtime timestamptz,
                created timestamptz NOT NULL,
                updated timestamptz NOT NULL,
                PRIMARY KEY (calendarid, scheduledmeetingid)
            );

            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS rejectdeadline timestamptz;
            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS isabortedbypresence bool NOT NULL DEFAULT false;
            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS isnoshow bool NOT NULL DEFAULT false;
            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS noshowtime timestamptz;
            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS isunbookroomcandidate bool NOT NULL DEFAULT false;
            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS isunbookroomcandidatetime timestamptz;
            ALTER TABLE synergyjoin.UnbookRoomCandidates ADD COLUMN IF NOT EXISTS isabortedbypresencetime timestamptz;
";
            }
        }

        public s102_CreateSensorsTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
