/*
 * Creates the gateways table, one row per gateway with its uri, time window, and the scheduled
 * meeting and video system it serves, and indexes it by meeting and by time range.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s113_CreateGatewaysTable : SimpleScriptBase
    {
        public override int Id
        {
            get { return 113; }
        }

        public override string Name
        {
            get { return "s113_CreateGatewaysTable"; }
        }

        public override bool IsRepeatable
        {
            get { return true; }
        }

        /// <summary>
        /// This class has no Databasetype override, so the target database is whatever
        /// SimpleScriptBase supplies. The ADD COLUMN IF NOT EXISTS lines repeat columns from the
        /// CREATE, so an existing table lacking them gains them, while on a fresh table they do
        /// nothing. needslobbybypass is dropped if present.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"CREATE TABLE IF NOT EXISTS synergyjoin.gateways
(
    id TEXT PRIMARY KEY,
    uri TEXT NOT NULL,
    commondialuri TEXT,
    starttime TIMESTAMPTZ NOT NULL,
    endtime TIMESTAMPTZ NOT NULL,
    meetingid TEXT NULL,
    meetingurl TEXT NULL,
    scheduledmeetingid TEXT NOT NULL,
    videosystemaddress TEXT NOT NULL
);

ALTER TABLE synergyjoin.gateways ADD COLUMN IF NOT EXISTS cloudid TEXT NOT NULL;
ALTER TABLE synergyjoin.gateways DROP COLUMN IF EXISTS needslobbybypass;
ALTER TABLE synergyjoin.gateways ADD COLUMN IF NOT EXISTS commondialuri text;
ALTER TABLE synergyjoin.gateways ADD COLUMN IF NOT EXISTS meetingid TEXT NULL;
ALTER TABLE synergyjoin.gateways ADD COLUMN IF NOT EXISTS meetingurl TEXT NULL;

CREATE INDEX IF NOT EXISTS gateways_scheduledmeetingid_idx ON synergyjoin.gateways (scheduledmeetingid);
CREATE INDEX IF NOT EXISTS gateways_start_end_range_idx ON synergyjoin.gateways USING GIST (TSTZRANGE(starttime, endtime));";
            }
        }

        public s113_CreateGatewaysTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
