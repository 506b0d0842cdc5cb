
/*
 * Defines a repeatable migration for synergyconnect.gatewaycalls, a per-tenant table of calls with
 * planned start and end times, meeting details and dial URIs. It creates the table in its full
 * shape. It then adds each later column with ADD COLUMN IF NOT EXISTS, so an older copy of the
 * table reaches the same shape. It also converts the planned and audit time columns to timestamptz
 * and rebuilds the dial-URI indexes. Script holds the SQL and SqlScript returns it for
 * IDbSqlScript.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2004TableGatewayCalls(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2004;
        public override string Name => "S2004TableGatewayCalls";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        /// <summary>
        /// The SQL relies on IF NOT EXISTS clauses, existence checks in DO blocks and column type
        /// tests, so applying it again to a table that is already current leaves it as it is.
        /// </summary>
        public override bool IsRepeatable => true;
        /// <summary>
        /// The ALTER COLUMN statements for PlannedStartAt_utc and PlannedEndAt_utc run without a
        /// guard on every run, and they keep the type of a column that is already timestamptz.
        /// Three older dial-URI indexes are dropped by name. After that, the only uniqueness rule
        /// is the partial index on EndpointDialUri: any number of inactive rows may share an
        /// endpoint URI, but only one row per URI may have GatewayCallIsActive = true, and
        /// activating a second one fails. NULL URIs never clash. The pg_indexes check uses the
        /// lower-case name because PostgreSQL folds unquoted identifiers to lower case.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.gatewaycalls
(
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    RetentionPolicy text, /* UNUSED */
    TenantId text NOT NULL,
    PlannedStartAt_utc timestamp with time zone,
    PlannedEndAt_utc timestamp with time zone,
    MeetingTypeIdentifier text,
    BufferStartSec int, /* UNUSED since October 2023 */
    BufferEndSec int, /* UNUSED since October 2023 */
    MeetingURL text,
    MeetingId text,
    MeetingPassword text,
    CommonDialUri text,
    EndpointDialUri text,
    CommonDialUriSearchable text,   /* Used when searching for provisioned call */
    EndpointDialUriSearchable text, /* Used when searching for provisioned call */
    Version int, /* UNUSED */
    Status text, /* UNUSED */
    SipUri text[], /* REPLACED by EndpointDialUri and CommonDialUri */
    SipAccessCode text[], /* UNUSED */
    GatewayStarted_utc timestamp, /* UNUSED */
    GatewayCallIsActive boolean default false,
    IsExternalOrganizer boolean default false,
    LiveCaptionsEnabled boolean default false
);

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.triggers WHERE trigger_schema = 'synergyconnect' AND trigger_name = 'update_gatewaycalls_modtime') THEN
        CREATE TRIGGER update_gatewaycalls_modtime BEFORE UPDATE ON synergyconnect.gatewaycalls FOR EACH ROW EXECUTE PROCEDURE  update_modified_column();
    END IF;
END $$;

ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS MeetingId text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS MeetingPassword text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS CommonDialUri text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS EndpointDialUri text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS IsExternalOrganizer boolean default false;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS LiveCaptionsEnabled boolean default false;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS CommonDialUriSearchable text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS EndpointDialUriSearchable text;

ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN PlannedStartAt_utc type timestamp with time zone;
ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN PlannedEndAt_utc type timestamp with time zone;

DO $$
DECLARE
  create_col_type text;
BEGIN
  SELECT data_type INTO create_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'gatewaycalls' AND lower(column_name) = 'createdat_utc';
  IF create_col_type IS NOT NULL AND create_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN CreatedAt_utc TYPE timestamptz USING CreatedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN CreatedAt_utc SET DEFAULT now()';
  END IF;
END $$;

DO $$
DECLARE
  modify_col_type text;
BEGIN
  SELECT data_type INTO modify_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'gatewaycalls' AND lower(column_name) = 'modifiedat_utc';
  IF modify_col_type IS NOT NULL AND modify_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN ModifiedAt_utc TYPE timestamptz USING ModifiedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN ModifiedAt_utc SET DEFAULT now()';
  END IF;
END $$;

DROP INDEX IF EXISTS synergyconnect.gatewaycalls_CommonDialUri_idx;
DROP INDEX IF EXISTS synergyconnect.gatewaycalls_EndpointDialUri_idx;
DROP INDEX IF EXISTS synergyconnect.gatewaycalls_SipUri_idx;

DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1
        FROM pg_indexes
        WHERE schemaname = 'synergyconnect'
          AND tablename = 'gatewaycalls'
          AND indexname = 'gatewaycalls_endpointdialuri_active_idx'
    ) THEN
        CREATE UNIQUE INDEX gatewaycalls_endpointdialuri_active_idx
        ON synergyconnect.gatewaycalls (EndpointDialUri)
        WHERE GatewayCallIsActive = true;
    END IF;
END $$;

CREATE INDEX IF NOT EXISTS gatewaycalls_CommonDialUriSearchable_idx ON synergyconnect.gatewaycalls (CommonDialUriSearchable);
CREATE INDEX IF NOT EXISTS gatewaycalls_EndpointDialUriSearchable_idx ON synergyconnect.gatewaycalls (EndpointDialUriSearchable);
CREATE INDEX IF NOT EXISTS gatewaycalls_PlannedEndAt_idx ON synergyconnect.gatewaycalls(PlannedEndAt_utc);";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
