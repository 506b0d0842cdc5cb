/*
 * Creates calendarsyncstate, one row per calendar holding its sync cookie and sync times. It
 * derives a stored pendingsync flag that two partial indexes use to pick calendars to sync.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s109_CreateCalendarSyncStateTable : SimpleScriptBase
    {

        public override int Id
        {
            get { return 109; }
        }

        public override string Name
        {
            get { return "s109_CreateCalendarSyncStateTable"; }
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
        /// The two timestamp columns are added before pendingsync because a generated column can
        /// only reference existing columns, and the indexes come last because they read
        /// pendingsync. Example: lastchangenotification 10:05 and lastsuccessfulsync 10:00 give
        /// true, and if either is NULL the result is NULL, not false. The pending index covers rows
        /// with either flag true or that have never synced. The fallback index uses IS NOT TRUE, so
        /// rows with a NULL pendingsync land there, ordered by last successful sync.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            CREATE TABLE IF NOT EXISTS synergyjoin.calendarsyncstate
            (
                calendarid text PRIMARY KEY,
                synccookie text,
                lastfullsync timestamptz,
                pendingfullsync boolean NOT NULL
            );

            ALTER TABLE synergyjoin.calendarsyncstate ADD COLUMN IF NOT EXISTS calendaruserid TEXT;
            ALTER TABLE synergyjoin.calendarsyncstate ADD COLUMN IF NOT EXISTS lastchangenotification TIMESTAMPTZ NULL;
            ALTER TABLE synergyjoin.calendarsyncstate ADD COLUMN IF NOT EXISTS lastsuccessfulsync TIMESTAMPTZ NULL;
            ALTER TABLE synergyjoin.calendarsyncstate ADD COLUMN IF NOT EXISTS pendingsync BOOL GENERATED ALWAYS AS (lastchangenotification > lastsuccessfulsync) STORED;

            CREATE INDEX IF NOT EXISTS calendarsyncstate_pending_idx ON synergyjoin.calendarsyncstate (calendarid) WHERE pendingsync = true OR pendingfullsync = true OR lastsuccessfulsync IS NULL;
            CREATE INDEX IF NOT EXISTS calendarsyncstate_fallback_idx ON synergyjoin.calendarsyncstate (lastsuccessfulsync, calendarid) WHERE pendingsync IS NOT TRUE AND pendingfullsync IS NOT TRUE;

            ";
            }
        }

        public s109_CreateCalendarSyncStateTable(BootstrapPersistentData bpd) : base(bpd)
        {
        }
    }
}
