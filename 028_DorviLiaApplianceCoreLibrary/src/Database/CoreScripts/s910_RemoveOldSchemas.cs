/*
 * Migration 910 drops the synergycontrol and synergyanalyze schemas with everything in them; IF
 * EXISTS keeps the repeatable script from failing once they are gone.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s910_RemoveOldSchemas : SimpleScriptBase
    {
        public s910_RemoveOldSchemas(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 910;

        public override string Name => nameof(s910_RemoveOldSchemas);

        /// <summary>
        /// Runs against the main application database.
        /// </summary>
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
		public override bool IsRepeatable => true;

        protected override string Script
        {
            get {
                return @"
        DROP SCHEMA IF EXISTS synergycontrol CASCADE;
        DROP SCHEMA IF EXISTS synergyanalyze CASCADE;
        ";}
        }
    }
}
