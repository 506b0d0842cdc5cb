
/*
 * Defines a repeatable migration that creates synergyconnect.heartbeats, which holds a tenant
 * reference and a creation time per row. It converts CreatedAt_utc to timestamptz on older tables
 * and indexes both TenantId and CreatedAt_utc. Script holds the SQL and SqlScript returns it.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    /// <summary>
    /// Store heartbeats for usage monitoring
    /// </summary>
    public class S2006TableHeartbeats(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2006;
        public override string Name => "S2006TableHeartbeats";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// Unlike the other tables, this one has no ModifiedAt_utc column and no update trigger, so
        /// rows carry only their creation time. The REFERENCES clause needs synergyconnect.tenants
        /// to exist, and deleting a tenant removes its heartbeat rows.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.heartbeats
(
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    TenantId text REFERENCES synergyconnect.tenants(Id) ON DELETE CASCADE,
    CreatedAt_utc timestamptz DEFAULT now()
);

DO $$
DECLARE
  create_col_type text;
BEGIN
  SELECT data_type INTO create_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'heartbeats' AND lower(column_name) = 'createdat_utc';
  IF create_col_type IS NOT NULL AND create_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.heartbeats ALTER COLUMN CreatedAt_utc TYPE timestamptz USING CreatedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN CreatedAt_utc SET DEFAULT now()';
  END IF;
END $$;

CREATE INDEX IF NOT EXISTS heartbeats_tenantid_idx ON synergyconnect.heartbeats(TenantId);
CREATE INDEX IF NOT EXISTS heartbeats_created_idx ON synergyconnect.heartbeats(CreatedAt_utc);";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
