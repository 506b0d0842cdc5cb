/*
 * Creates videosystemstatus, one row per video system id holding its last obtp time and whether it
 * succeeded.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s108_CreateVideoSystemStatusTable : SimpleScriptBase
    {

        public override int Id
        {
            get { return 108; }
        }

        public override string Name
        {
            get { return "s108_CreateVideoSystemStatusTable"; }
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
        /// Both status columns are nullable, so a row can exist before any result is stored. The
        /// single guarded CREATE does nothing on a rerun once the table exists.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
CREATE TABLE IF NOT EXISTS synergyjoin.videosystemstatus
(
    videosystemid text PRIMARY KEY,
    lastobtptime timestamptz,
    lastobtpsuccessful boolean
)
";
            }
        }

        public s108_CreateVideoSystemStatusTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
