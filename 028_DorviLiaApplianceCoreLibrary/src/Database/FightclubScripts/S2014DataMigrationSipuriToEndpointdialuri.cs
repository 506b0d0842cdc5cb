/*
 * Copies the first SIP URI of each gatewaycalls row into EndpointDialUri wherever that column is
 * still empty, as one SQL statement marked not repeatable.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2014DataMigrationSipuriToEndpointdialuri : SimpleScriptBase, IDbSqlScript
    {
        public S2014DataMigrationSipuriToEndpointdialuri(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2014;

        public override string Name => nameof(S2014DataMigrationSipuriToEndpointdialuri);

        public override bool IsRepeatable => false;

        /// <summary>
        /// PostgreSQL arrays start at index 1, so SipUri[1] is the first element; rows that already
        /// have an EndpointDialUri keep it.
        /// </summary>
        protected override string Script =>
        @"UPDATE synergyconnect.gatewaycalls
   SET EndpointDialUri = SipUri[1]
 WHERE array_length(SipUri, 1) > 0
   AND SipUri IS NOT NULL
   AND EndpointDialUri IS NULL;";

        public string SqlScript => Script;
    }
}
