/*
 * Copies TenantId, the meeting fields and a dialed URI from each gatewaycalls row onto the
 * gatewaycallactivity rows that point to it. The dialed URI is CommonDialUri or EndpointDialUri,
 * chosen by UsedCommonDialUri. Only activities with a null TenantId are touched, and
 * gatewaycalls.TenantId is NOT NULL, so reruns skip rows already updated.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts.TempOldMigrationScripts;

public class S2104DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity : SimpleScriptBase
{
  public S2104DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity(BootstrapPersistentData bsd) : base(bsd)
  {
  }

  public override int Id => 2104;
  public override string Name => nameof(S2104DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity);
  public override bool IsRepeatable => true;
  protected override string Script => SqlScript;

  public static string SqlScript = @"UPDATE synergyconnect.gatewaycallactivity gca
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

}
