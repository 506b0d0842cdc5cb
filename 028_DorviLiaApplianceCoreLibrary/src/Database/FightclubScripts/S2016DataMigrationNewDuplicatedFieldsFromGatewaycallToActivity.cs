/*
 * Backfills the tenant, meeting and dialed-URI fields of gatewaycallactivity rows from their
 * parent gatewaycalls row. Only activity rows whose TenantId is still null are touched, so a rerun
 * skips rows it has already filled.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2016DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity : SimpleScriptBase, IDbSqlScript
    {
        public S2016DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2016;

        public override string Name => nameof(S2016DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity);

        public override bool IsRepeatable => true;

        /// <summary>
        /// DialedUri takes CommonDialUri only when UsedCommonDialUri is true. A false or NULL value
        /// falls to the ELSE branch and takes EndpointDialUri.
        /// </summary>
        protected override string Script =>
@"UPDATE synergyconnect.gatewaycallactivity gca
   SET TenantId = gc.TenantId,
       MeetingTypeIdentifier = gc.MeetingTypeIdentifier,
       MeetingURL = gc.MeetingURL,
       MeetingId = gc.MeetingId,
       MeetingPassword = gc.MeetingPassword,
       DialedUri = CASE WHEN gca.UsedCommonDialUri = true THEN gc.CommonDialUri ELSE gc.EndpointDialUri END
  FROM synergyconnect.gatewaycalls gc
 WHERE gca.GatewayCallId = gc.Id
   AND gca.TenantId IS NULL
   AND gca.GatewayCallId IS NOT NULL;";

        public string SqlScript => Script;
    }
}
