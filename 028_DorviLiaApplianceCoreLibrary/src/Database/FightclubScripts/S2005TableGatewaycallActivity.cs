
/*
 * Defines a repeatable migration for synergyconnect.gatewaycallactivity, which records call
 * activity for a tenant and can link to a gatewaycalls row through GatewayCallId. It follows the
 * same steps as the gatewaycalls script: it creates the full table, brings older copies up to date
 * one column at a time, converts the audit timestamps to timestamptz and adds lookup indexes. The
 * foreign key in CREATE TABLE refers to synergyconnect.gatewaycalls, so that table must exist
 * before this one is created.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2005TableGatewaycallActivity(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2005;
        public override string Name => "S2005TableGatewaycallActivity";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        /// <summary>
        /// Each step is guarded by IF NOT EXISTS or a type check, so running the script again does
        /// not fail on objects that already exist.
        /// </summary>
        public override bool IsRepeatable => true;
        /// <summary>
        /// Deleting a gatewaycalls row deletes its activity rows through ON DELETE CASCADE. Under
        /// MATCH SIMPLE, a NULL GatewayCallId skips the reference check. Changing the id of a
        /// gatewaycalls row is refused while activity rows still point at it. When the table
        /// already exists, CREATE TABLE is skipped entirely, so its constraint and defaults do not
        /// apply; the ADD COLUMN lines only add missing columns, and TenantId arrives as a plain
        /// nullable column. Unquoted names fold to lower case, so GatewaycallId in the index and
        /// GatewayCallId in the table name the same column.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.gatewaycallactivity
(
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    TenantId text, -- This field should never be null, but since this column was introduced late, it can't be set as ""not null"" in db until we have migrated data. Maybe sometime in future we can set it to not null to make it clear.
    GatewayCallId text, -- This points to a prebooked call, but not all call sessions are prebooked, so it can be null.
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    Caller text,
    DialedUri text,
    DialedUriRaw text,
    MeetingTypeIdentifier text,
    MeetingURL text,
    MeetingId text,
    MeetingPassword text,
    SessionId text,
    InitiatedAt timestamp with time zone, -- First moment CONNECT saw this call
    ActualStartAt timestamp with time zone, -- Either the time media node was selected, or when the actual meeting was selected for a CONNECT GO call
    ActualEndAt timestamp with time zone,
    EndReason text,
    Mediahostname text,
    EndpointDisplayName text,
    UsedCommonDialUri boolean default false,
    CallDetails text,
    DualScreen boolean default false,
    ConnectGo boolean default false,
    CONSTRAINT gatewaycallactivity_gatewaycalls_fk FOREIGN KEY (gatewaycallId)
        REFERENCES synergyconnect.gatewaycalls (id) MATCH SIMPLE
        ON UPDATE NO ACTION
        ON DELETE CASCADE
);

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.triggers WHERE trigger_schema = 'synergyconnect' AND trigger_name = 'update_gatewaycallactivity_modtime') THEN
        CREATE TRIGGER update_gatewaycallactivity_modtime BEFORE UPDATE ON synergyconnect.gatewaycallactivity FOR EACH ROW EXECUTE PROCEDURE  update_modified_column();
    END IF;
END $$;

ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS UsedCommonDialUri boolean default false;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS EndpointDisplayName text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS CallDetails text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS DualScreen boolean default false;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS ConnectGo boolean default false;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS TenantId text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS DialedUri text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS DialedUriRaw text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingTypeIdentifier text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingURL text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingId text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingPassword text;

DO $$
DECLARE
  create_col_type text;
BEGIN
  SELECT data_type INTO create_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'gatewaycallactivity' AND lower(column_name) = 'createdat_utc';
  IF create_col_type IS NOT NULL AND create_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.gatewaycallactivity ALTER COLUMN CreatedAt_utc TYPE timestamptz USING CreatedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN CreatedAt_utc SET DEFAULT now()';
  END IF;
END $$;

DO $$
DECLARE
  modify_col_type text;
BEGIN
  SELECT data_type INTO modify_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'gatewaycallactivity' AND lower(column_name) = 'modifiedat_utc';
  IF modify_col_type IS NOT NULL AND modify_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.gatewaycallactivity ALTER COLUMN ModifiedAt_utc TYPE timestamptz USING ModifiedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN ModifiedAt_utc SET DEFAULT now()';
  END IF;
END $$;

CREATE INDEX IF NOT EXISTS gatewaycallactivity_ActualEndAt_idx ON synergyconnect.gatewaycallactivity(ActualEndAt);
CREATE INDEX IF NOT EXISTS gatewaycallactivity_GatewaycallId_idx ON synergyconnect.gatewaycallactivity(GatewaycallId);
CREATE INDEX IF NOT EXISTS gatewaycallactivity_TenantId_idx ON synergyconnect.gatewaycallactivity(TenantId);";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
