/*
 * Fills a null EndpointDialUri in gatewaycalls from SipUri[1], the first element, since PostgreSQL
 * arrays start at 1. Null or empty arrays give a null array_length, so those rows are skipped.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts.TempOldMigrationScripts;

public class s2102_MigrateToNewUriColumn : SimpleScriptBase
{
  public s2102_MigrateToNewUriColumn(BootstrapPersistentData bsd) : base(bsd)
  {
  }

  public override int Id => 2102;
  public override string Name => nameof(s2102_MigrateToNewUriColumn);
  public override bool IsRepeatable => false;
  protected override string Script => @"UPDATE synergyconnect.gatewaycalls
SET EndpointDialUri = SipUri[1]
WHERE array_length(SipUri, 1) > 0
AND EndpointDialUri IS NULL;";

}
