/*
 * Creates CalendarSyncStatus, a table that can hold at most one row with the current sync
 * generation and a running flag, and adds two more columns with defaults.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s104_CreateCalendarSyncStatusTable : SimpleScriptBase
    {
        public override int Id
        {
            get { return 104; }
        }

        public override string Name
        {
            get { return "s104_CreateCalendarSyncStatusTable"; }
        }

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
        /// onerow is the primary key, and CHECK (onerow) only admits true. A second insert with the
        /// default true breaks the key, and an insert with false breaks the check. The added
        /// columns carry defaults, so an existing row reads false and 0.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            CREATE TABLE IF NOT EXISTS synergyjoin.CalendarSyncStatus
            (
                onerow bool PRIMARY KEY NOT NULL DEFAULT TRUE,
                currentgeneration int NOT NULL,
                isrunning bool NOT NULL,
                CONSTRAINT onerow CHECK (onerow)
            );

            ALTER TABLE synergyjoin.CalendarSyncStatus ADD COLUMN IF NOT EXISTS pendingfullclean bool NOT NULL DEFAULT false;
            ALTER TABLE synergyjoin.CalendarSyncStatus ADD COLUMN IF NOT EXISTS lastgatewaychecksyncgeneration int NOT NULL DEFAULT 0;";
            }
        }

        public s104_CreateCalendarSyncStatusTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }    
}
