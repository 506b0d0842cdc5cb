
/*
 * Defines a repeatable migration that creates two tables from one Script string:
 * synergyconnect.containerstatus, with one row per pair of ContainerType and Hostname, and
 * synergyconnect.callevents. It converts the two containerstatus time columns to timestamptz when
 * they have an older type. SqlScript returns the same text.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2007TableContainerStatus(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2007;
        public override string Name => "S2007TableContainerStatus";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// containerstatus has no primary key. The unique_container_host constraint is what stops
        /// two rows for the same host and container type, and it also lets a writer upsert on that
        /// pair. No trigger touches LastSeenAt_utc, so it changes only when a statement sets it.
        /// callevents has no key, index or conversion step, and its time column is named
        /// CreatedAtUtc, without the underscore.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.containerstatus
(
    Hostname Text NOT NULL,
    ContainerType TEXT NOT NULL,
    HostIp TEXT,
    Version TEXT,
    CreatedAt_utc timestamptz DEFAULT now(),
    LastSeenAt_utc timestamptz DEFAULT now(),
    CONSTRAINT unique_container_host UNIQUE (ContainerType, Hostname)
);

DO $$
DECLARE
  create_col_type text;
BEGIN
  SELECT data_type INTO create_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'containerstatus' AND lower(column_name) = 'createdat_utc';
  IF create_col_type IS NOT NULL AND create_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.containerstatus ALTER COLUMN CreatedAt_utc TYPE timestamptz USING CreatedAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN CreatedAt_utc SET DEFAULT now()';
  END IF;
END $$;

DO $$
DECLARE
  modify_col_type text;
BEGIN
  SELECT data_type INTO modify_col_type FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'containerstatus' AND lower(column_name) = 'lastseenat_utc';
  IF modify_col_type IS NOT NULL AND modify_col_type != 'timestamp with time zone' THEN
    EXECUTE 'ALTER TABLE synergyconnect.containerstatus ALTER COLUMN LastSeenAt_utc TYPE timestamptz USING LastSeenAt_utc AT TIME ZONE ''UTC'', ALTER COLUMN LastSeenAt_utc SET DEFAULT now()';
  END IF;
END $$;

CREATE TABLE IF NOT EXISTS synergyconnect.callevents
(
    CallId TEXT NOT NULL,
    CallEventId TEXT NOT NULL,
    TimeSinceCallStartMs INTEGER,
    CreatedAtUtc timestamptz DEFAULT now()
);";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
