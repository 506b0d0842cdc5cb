
/*
 * Defines a repeatable migration that creates the synergyconnect.clientsecrets table, attaches the
 * update_modified_column trigger to it, and upgrades older timestamp columns to timestamptz.
 * Script holds the SQL and SqlScript returns it. The table and trigger are created only when
 * missing, and each timestamp is converted only when its type differs, so running the script again
 * on an up-to-date database changes nothing.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2003TableClientSecrets(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2003;
        public override string Name => "S2003TableClientSecrets";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// ClientSecret is unique, so inserting the same secret twice fails, and deleting a tenant
        /// removes its secrets through the cascade. The two DO blocks convert CreatedAt_utc and
        /// ModifiedAt_utc only when the column exists and is not already timestamp with time zone.
        /// Stored values are read as UTC, so a stored 09:00 becomes 09:00+00.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.clientsecrets (
    Id TEXT NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    ClientSecret TEXT NOT NULL,
    TenantId TEXT REFERENCES synergyconnect.tenants(Id) ON DELETE CASCADE,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    UNIQUE(ClientSecret)
);

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.triggers WHERE trigger_schema = 'synergyconnect' AND trigger_name = 'update_clientsecrets_modtime') THEN
        CREATE TRIGGER update_clientsecrets_modtime BEFORE UPDATE ON synergyconnect.clientsecrets FOR EACH ROW EXECUTE PROCEDURE update_modified_column();
    END IF;
END $$;

DO $$
DECLARE
  create_col_type text;
BEGIN
  SELECT data_type INTO create_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'clientsecrets' AND lower(column_name) = 'createdat_utc';
  IF create_col_type IS NOT NULL AND create_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.clientsecrets ALTER COLUMN CreatedAt_utc TYPE timestamptz USING CreatedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN CreatedAt_utc SET DEFAULT now()';
  END IF;
END $$;

DO $$
DECLARE
  modify_col_type text;
BEGIN
  SELECT data_type INTO modify_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'clientsecrets' AND lower(column_name) = 'modifiedat_utc';
  IF modify_col_type IS NOT NULL AND modify_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.clientsecrets ALTER COLUMN ModifiedAt_utc TYPE timestamptz USING ModifiedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN ModifiedAt_utc SET DEFAULT now()';
  END IF;
END $$;";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
