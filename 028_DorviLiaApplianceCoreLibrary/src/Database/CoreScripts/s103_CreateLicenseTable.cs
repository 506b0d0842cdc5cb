/*
 * Defines a repeatable script that creates telvaro.licenses when it is absent and leaves an
 * existing table unchanged.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s103_CreateLicenseTable : SimpleScriptBase
    {
        public override int Id { get { return 103; } }
        public override string Name { get { return nameof(s103_CreateLicenseTable); } }

        public override bool IsRepeatable { get { return true; } }

        public s103_CreateLicenseTable(BootstrapPersistentData bpd) : base(bpd)
        {
        }
        
        /// <summary>
        /// The table has no primary key or unique constraint, so several licenses per machineid, or
        /// identical rows, can be stored.
        /// </summary>
        protected override string Script =>
            @"
            CREATE TABLE IF NOT EXISTS telvaro.licenses
            (
                license TEXT NOT NULL,
                machineid TEXT NOT NULL,
                created TIMESTAMPTZ NOT NULL
            )";
    }
}
