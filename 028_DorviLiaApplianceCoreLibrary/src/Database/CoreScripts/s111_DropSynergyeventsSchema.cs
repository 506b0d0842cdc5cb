/*
 * Migration 111 drops the synergyevents schema together with everything in it through CASCADE; IF
 * EXISTS avoids an error when the schema is already gone.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s111_DropSynergyeventsSchema : SimpleScriptBase
    {
        public override int Id { get { return 111; } }
        public override string Name { get { return nameof(s111_DropSynergyeventsSchema); } }
        /// <summary>
        /// Flagged non-repeatable, while the schema drop itself is guarded by IF EXISTS.
        /// </summary>
        public override bool IsRepeatable { get { return false; } }

        protected override string Script
        {
            get
            {
                return @"
                DROP SCHEMA IF EXISTS synergyevents CASCADE;
            ";
            }
        }

        public s111_DropSynergyeventsSchema(BootstrapPersistentData bpd) : base(bpd)
        {
        }
    }
}
