/*
 * Holds a repeatable migration that creates the synergyreports.connectcdrs call detail table. It
 * adds B-tree indexes on the tenant, gateway call id and time columns, and trigram GIN indexes on
 * six text columns. Each statement uses IF NOT EXISTS, so reruns leave existing objects and rows
 * alone.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;


namespace DorviLia.Appliance.Core.Library.Database.ReportScripts;

public class s102_CreateCdrReportsTable : SimpleScriptBase
{
    public override int Id => 102;
	public override string Name => nameof(s102_CreateCdrReportsTable);
	public override bool IsRepeatable => true;

	/// <summary>
	/// CREATE EXTENSION pg_trgm must run before the six gin_trgm_ops indexes; those indexes let
	/// LIKE and ILIKE patterns such as '%1234%' use an index instead of scanning the table. The
	/// ALTER adds ActualEndAt to an existing connectcdrs table that lacks it, and it runs before
	/// idx_reports_cdrs_actualendat, which would fail on a missing column. The now() defaults apply
	/// only when an insert omits the column; nothing here updates ModifiedAt_utc on later updates.
	/// </summary>
	protected override string Script => @"CREATE TABLE IF NOT EXISTS synergyreports.connectcdrs
(
    Id TEXT NOT NULL PRIMARY KEY,
    TenantId TEXT,
    GatewayCallId TEXT,
    CreatedAt_utc TIMESTAMPTZ DEFAULT now(),
    ModifiedAt_utc TIMESTAMPTZ DEFAULT now(),
    Caller TEXT,
    DialedUri TEXT,
    DialedUriRaw TEXT,
    MeetingTypeIdentifier TEXT,
    MeetingURL TEXT,
    MeetingId TEXT,
    MeetingPassword TEXT,
    SessionId TEXT,
    InitiatedAt TIMESTAMPTZ,
    ActualStartAt TIMESTAMPTZ,
    ActualEndAt TIMESTAMPTZ,
    EndReason TEXT,
    Mediahostname TEXT,
    EndpointDisplayName TEXT,
    UsedCommonDialUri BOOLEAN DEFAULT false,
    CallDetails TEXT,
    DualScreen BOOLEAN DEFAULT false,
    ConnectGo BOOLEAN DEFAULT false
);

ALTER TABLE synergyreports.connectcdrs
    ADD COLUMN IF NOT EXISTS ActualEndAt TIMESTAMPTZ;

CREATE EXTENSION IF NOT EXISTS pg_trgm;

CREATE INDEX IF NOT EXISTS idx_reports_cdrs_tenantid ON synergyreports.connectcdrs (TenantId);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_gatewaycallid ON synergyreports.connectcdrs (GatewayCallId);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_createdat ON synergyreports.connectcdrs (CreatedAt_utc);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_modifiedat ON synergyreports.connectcdrs (ModifiedAt_utc);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_initiatedat ON synergyreports.connectcdrs (InitiatedAt);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_actualendat ON synergyreports.connectcdrs (ActualEndAt);

CREATE INDEX IF NOT EXISTS idx_reports_cdrs_caller_trgm
    ON synergyreports.connectcdrs USING gin (Caller gin_trgm_ops);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_dialeduri_trgm
    ON synergyreports.connectcdrs USING gin (DialedUri gin_trgm_ops);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_gatewaycallid_trgm
    ON synergyreports.connectcdrs USING gin (GatewayCallId gin_trgm_ops);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_meetingid_trgm
    ON synergyreports.connectcdrs USING gin (MeetingId gin_trgm_ops);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_sessionid_trgm
    ON synergyreports.connectcdrs USING gin (SessionId gin_trgm_ops);
CREATE INDEX IF NOT EXISTS idx_reports_cdrs_endpointdisplayname_trgm
    ON synergyreports.connectcdrs USING gin (EndpointDisplayName gin_trgm_ops);";

	/// <summary>
	/// Only forwards bsd to the base; the script does not use it.
	/// </summary>
	public s102_CreateCdrReportsTable(BootstrapPersistentData bsd) : base(bsd)
{
            
}
}
