/*
 * Repeatable data migration for cdrs, built by joining six SQL fragments in a fixed order. It
 * removes null-activity rows that stopped with a rejection reason and gives the remaining null
 * rows a generated 'faked-' id. It then drops the old four-column unique constraint, lets CallId
 * be null and adds a unique constraint on GatewaycallActivityId. Each step checks existence or
 * filters on NULL, so a second run changes nothing.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CallRecordsScripts;


public class s701_DataMigrationDueToNotAlwaysPrebooked : SimpleScriptBase
{
  public s701_DataMigrationDueToNotAlwaysPrebooked(BootstrapPersistentData bsd) : base(bsd)
  {
  }

  public override int Id => 701;
  public override string Name => nameof(s701_DataMigrationDueToNotAlwaysPrebooked);
  public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
  public override bool IsRepeatable => true;

  /// <summary>
  /// Order matters: deletion runs before the UPDATE so rejected sessions are removed rather than
  /// given fake ids, and the old constraint is dropped before the new one is added.
  /// </summary>
  protected override string Script =>
    _indexOnGatewaycallActivityId
    + _removeRowsForCallSessonsThatNeverGotStarted
    + _setDummyGatewaycallactitivityidOnOldBlankRows
    + _dropOldUniqueConstraint
    + _gatewaycallIdCanBeNull
    + _gatewaycallactivityidCanNotBeNull;

  private static readonly string _indexOnGatewaycallActivityId =
    "CREATE INDEX IF NOT EXISTS idx_cdrs_gatewaycallactivityid ON synergycallrecords.cdrs(GatewaycallActivityId);\n";

  /// <summary>
  /// Only rows with both a null GatewaycallActivityId and one of the two listed StopReason values
  /// are deleted.
  /// </summary>
  private static readonly string _removeRowsForCallSessonsThatNeverGotStarted =
    "DELETE FROM synergycallrecords.cdrs\n" +
    "       WHERE GatewaycallActivityId IS NULL\n" +
    "         AND StopReason IN ('REJECTED_PROVISIONED_CALL_NOT_FOUND', 'REJECTED_PROVISIONED_CALL_HAS_NO_MEETINGURL');\n";

  /// <summary>
  /// Each remaining null row gets 'faked-' plus its own random UUID, so the filled values stay
  /// distinct for the unique constraint; uuid_generate_v4 must be available in the database.
  /// </summary>
  private static readonly string _setDummyGatewaycallactitivityidOnOldBlankRows =
    "UPDATE synergycallrecords.cdrs\n" +
    "   SET GatewaycallActivityId = 'faked-' || uuid_generate_v4()::text\n" +
    " WHERE GatewaycallActivityId IS NULL;\n";

  private static readonly string _dropOldUniqueConstraint =
    "ALTER TABLE synergycallrecords.cdrs DROP CONSTRAINT IF EXISTS tenantid_starttime_endtime_callid_unique;";

  private static readonly string _gatewaycallIdCanBeNull =
    "ALTER TABLE synergycallrecords.cdrs ALTER COLUMN CallId DROP NOT NULL;\n";

  /// <summary>
  /// ADD CONSTRAINT has no IF NOT EXISTS form, so a DO block first looks up the constraint name in
  /// pg_constraint for this table.
  /// </summary>
  private static string _gatewaycallactivityidCanNotBeNull =
    "DO $$\n" +
    "BEGIN\n" +
    "    IF NOT EXISTS (\n" +
    "        SELECT 1\n" +
    "        FROM pg_constraint\n" +
    "        WHERE conname = 'cdrs_gatewaycallactivity_unique'\n" +
    "        AND conrelid = 'synergycallrecords.cdrs'::regclass\n" +
    "    ) THEN\n" +
    "        ALTER TABLE synergycallrecords.cdrs\n" +
    "        ADD CONSTRAINT cdrs_gatewaycallactivity_unique UNIQUE (GatewaycallActivityId);\n" +
    "    END IF;\n" +
    "END $$;\n";
}
