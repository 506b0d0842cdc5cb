/*
 * Runs once to copy each scheduled meeting's start and end from content->'meeting' into real
 * columns on both legacydbstructure and its archive, and indexes endtime on the main table.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s110_AddStartAndEndTimeColumns : SimpleScriptBase
    {

        public override int Id
        {
            get { return 110; }
        }

        public override string Name
        {
            get { return "s110_AddStartAndEndTimeColumns"; }
        }

        public override DatabasetypeEnum Databasetype
        {
            get { return DatabasetypeEnum.MainApplicationDB; }
        }

        public override bool IsRepeatable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Only rows with an empty location are filled, and other rows keep NULL. The ADD COLUMN IF
        /// NOT EXISTS lines match those in s100, so the columns exist whichever script reaches the
        /// table first. A missing key leaves the column NULL. A string that does not parse as
        /// timestamptz fails the cast and aborts its UPDATE.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS starttime timestamptz NULL;
            ALTER TABLE synergyjoin.legacydbstructure ADD COLUMN IF NOT EXISTS endtime timestamptz NULL;

            UPDATE synergyjoin.legacydbstructure 
            SET starttime = (content->'meeting'->>'starttime')::timestamptz, endtime = (content->'meeting'->>'endtime')::timestamptz
            WHERE location = '';

            CREATE INDEX IF NOT EXISTS legacydbstructure_endtime_idx ON synergyjoin.legacydbstructure (endtime);


            ALTER TABLE synergyjoin.legacydbstructurearchive ADD COLUMN IF NOT EXISTS starttime timestamptz NULL;
            ALTER TABLE synergyjoin.legacydbstructurearchive ADD COLUMN IF NOT EXISTS endtime timestamptz NULL;

            UPDATE synergyjoin.legacydbstructurearchive
            SET starttime = (content->'meeting'->>'starttime')::timestamptz, endtime = (content->'meeting'->>'endtime')::timestamptz
            WHERE location = '';
";
            }
        }

        public s110_AddStartAndEndTimeColumns(BootstrapPersistentData bpd) : base(bpd)
        {
        }
    }
}
