/*
 * Creates endpointstatusvalues, which keeps one value per status name for each video system, and
 * makes sure dateupdated is timestamptz.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s111_EndpointStatusValues : SimpleScriptBase
    {

        public override int Id
        {
            get { return 111; }
        }

        public override string Name
        {
            get { return "s111_EndpointStatusValues"; }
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
        /// Because of the composite primary key (videosystemid, statusname), a new value for an
        /// existing pair has to update that row rather than insert a new one. The ALTER COLUMN is
        /// unguarded and runs on every repeat, converting dateupdated to timestamptz with each
        /// value taken through AT TIME ZONE 'UTC'.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            CREATE TABLE  IF NOT EXISTS synergyjoin.endpointstatusvalues
                (
                    videosystemid text NOT NULL,
                    statusname text NOT NULL,
                    statusvalue text NOT NULL,
                    dateupdated timestamptz NOT NULL,
	                PRIMARY KEY (videosystemid, statusname)
                );

            ALTER TABLE synergyjoin.endpointstatusvalues
            ALTER COLUMN dateupdated
            TYPE TIMESTAMP WITH TIME ZONE
            USING dateupdated AT TIME ZONE 'UTC';

        ";
            }
        }

        public s111_EndpointStatusValues(BootstrapPersistentData bpd) : base(bpd)
        {
        }
    }
}
