/*
 * Drops the trustedendpointuris table. IF EXISTS makes the statement a no-op on reruns and on
 * databases that never had the table.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2021TableTrustedEndpointURIs : SimpleScriptBase, IDbSqlScript
    {
        public S2021TableTrustedEndpointURIs(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2021;

        public override string Name => nameof(S2021TableTrustedEndpointURIs);

        public override bool IsRepeatable => true;

        protected override string Script =>
@"DROP TABLE IF EXISTS synergyconnect.trustedendpointuris;";

        public string SqlScript => Script;
    }
}
