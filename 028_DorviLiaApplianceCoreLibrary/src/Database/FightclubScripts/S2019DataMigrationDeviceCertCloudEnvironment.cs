/*
 * Sets certificateCloudEnvironment to 'GRAPH' on every devicecerts row where it is null and leaves
 * rows that already have a value untouched; the script is marked not repeatable.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2019DataMigrationDeviceCertCloudEnvironment : SimpleScriptBase, IDbSqlScript
    {
        public S2019DataMigrationDeviceCertCloudEnvironment(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2019;

        public override string Name => nameof(S2019DataMigrationDeviceCertCloudEnvironment);

        public override bool IsRepeatable => false;

        protected override string Script =>
@"UPDATE synergyconnect.devicecerts
SET certificateCloudEnvironment = 'GRAPH'
WHERE certificateCloudEnvironment IS NULL;";

        public string SqlScript => Script;
    }
}
