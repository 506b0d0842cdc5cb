/*
 * Migration 107 creates telvaro.forwardedmeeting and its notification table with their indexes;
 * every statement uses IF NOT EXISTS, so the repeatable script leaves existing tables and indexes
 * alone.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Dapper;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s107_CreateForwardedMeetingTable : SimpleScriptBase
    {
        public s107_CreateForwardedMeetingTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 107;
        public override string Name => nameof(s107_CreateForwardedMeetingTable);
        public override bool IsRepeatable => true;

        protected override string Script
        {
            get
            {
                // A forwarded meeting is unique per clean global object id, room address and start
                // time, and endtime is indexed separately. Notifications reference the meeting by
                // id and are deleted with it through ON DELETE CASCADE, one per meeting,
                // notification type and recipient. Existing tables are not altered, so column
                // changes here would not reach databases that already have them.
                return @"
            CREATE TABLE IF NOT EXISTS telvaro.forwardedmeeting
            (
                id BIGSERIAL PRIMARY KEY,
                cleanglobalobjectid TEXT NOT NULL,
                scheduledmeetingid TEXT,
                subject TEXT,
                starttime TIMESTAMPTZ NOT NULL,
                endtime TIMESTAMPTZ NOT NULL,
                roomaddress TEXT NOT NULL,
                organizeraddress TEXT NOT NULL,
                wasforwarded BOOL NOT NULL,
                forwardedbyaddresses TEXT[],
                response TEXT,
                modified TIMESTAMPTZ NOT NULL
            );

            CREATE UNIQUE INDEX IF NOT EXISTS forwardedmeeting_cgoid_roomaddress_start_idx ON telvaro.forwardedmeeting (cleanglobalobjectid, roomaddress, starttime);
            CREATE INDEX IF NOT EXISTS forwardedmeeting_endtime_idx ON telvaro.forwardedmeeting (endtime);

            CREATE TABLE IF NOT EXISTS telvaro.forwardedmeetingnotification
            (
                id BIGSERIAL PRIMARY KEY,
                forwardedmeetingid bigint NOT NULL REFERENCES telvaro.forwardedmeeting (id) ON DELETE CASCADE,
                notificationtype TEXT NOT NULL,
                recipient TEXT NOT NULL,
                success bool NOT NULL,
                modified TIMESTAMPTZ NOT NULL
            );

            CREATE UNIQUE INDEX IF NOT EXISTS forwardedmeetingnotification_fmid_nt_rec_idx ON telvaro.forwardedmeetingnotification (forwardedmeetingid, notificationtype, recipient);
";
            }
        }
    }
}
