/*
 * Repeatable script that builds the call-record store in the main application database. It creates
 * the cdrs table with indexes on tenant, start time, end time and GatewaycallActivityId. It also
 * creates the concurrencyreport table, which holds one row per tenant per hour. Every statement
 * uses IF NOT EXISTS, so reruns leave existing objects alone. The ADD COLUMN statements only take
 * effect on a cdrs table that already existed without those columns.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CallRecordsScripts;


public class s700_CreateCallRecordTables : SimpleScriptBase
{
  public s700_CreateCallRecordTables(BootstrapPersistentData bsd) : base(bsd)
  {
  }

  public override int Id => 700;
  public override string Name => nameof(s700_CreateCallRecordTables);
  public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
  public override bool IsRepeatable => true;

  /// <summary>
  /// The column types in the ADD COLUMN lines apply only when a column is missing; a freshly
  /// created table keeps the types from the CREATE TABLE.
  /// </summary>
  protected override string Script =>
  @"CREATE TABLE IF NOT EXISTS synergycallrecords.cdrs
        (
          id BIGSERIAL PRIMARY KEY,
          GatewaycallActivityId TEXT NOT NULL,
          DataSource TEXT NOT NULL,
          TenantId TEXT NOT NULL,
          StartTime TIMESTAMPTZ NOT NULL,
          EndTime TIMESTAMPTZ,
          CallId TEXT,
          ToUri TEXT NOT NULL,
          FromUri TEXT,
          StopReason TEXT,
          ServerName TEXT,
          MeetingType TEXT NOT NULL,
          DualScreen boolean default false,
          SipSessionId text DEFAULT NULL
        );
        ALTER TABLE synergycallrecords.cdrs ADD COLUMN IF NOT EXISTS SipSessionId text DEFAULT NULL;
        ALTER TABLE synergycallrecords.cdrs ADD COLUMN IF NOT EXISTS GatewaycallActivityId text DEFAULT NULL;
        ALTER TABLE synergycallrecords.cdrs ADD COLUMN IF NOT EXISTS DualScreen text DEFAULT false;

        CREATE INDEX IF NOT EXISTS idx_cdrs_tenantid ON synergycallrecords.cdrs (TenantId);
        CREATE INDEX IF NOT EXISTS idx_cdrs_tenantid_starttime_endtime ON synergycallrecords.cdrs(tenantid, starttime, endtime);
        CREATE INDEX IF NOT EXISTS idx_cdrs_starttime ON synergycallrecords.cdrs(starttime);
        CREATE INDEX IF NOT EXISTS idx_cdrs_endtime ON synergycallrecords.cdrs(endtime);
        CREATE INDEX IF NOT EXISTS idx_cdrs_gatewaycallactivityid ON synergycallrecords.cdrs(GatewaycallActivityId);

        CREATE TABLE IF NOT EXISTS synergycallrecords.concurrencyreport
        (
	        year int NOT NULL,
	        month int NOT NULL,
	        day int NOT NULL,
          hour int NOT NULL,
	        tenantid TEXT NOT NULL,
	        concurrentcount int,
	        PRIMARY KEY(year, month, day, hour, tenantid)
        );
      ";
}
