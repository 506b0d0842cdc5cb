
/*
 * Defines a repeatable migration for synergyconnect.connectthemes that leaves the table with a
 * unique suffix per theme and at most one theme per tenant. The order of steps matters: add
 * missing columns and defaults, enforce suffix uniqueness, fill empty suffixes, delete older
 * duplicate themes per tenant, and only then add the tenant uniqueness constraint. That constraint
 * would fail to add while duplicates remained. SqlScript returns the SQL.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2008TableConnectThemes(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2008;
        public override string Name => "S2008TableConnectThemes";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// The suffix fill copies the primary key, so a theme with id abc and no suffix gets suffix
        /// abc. The cleanup ranks the rows of each tenantid by updatedat and then createdat, newest
        /// first, and deletes every row ranked above 1; for one tenant with themes updated at 10:00
        /// and 11:00, the 10:00 row is deleted. Under DESC, PostgreSQL sorts NULL updatedat first,
        /// so such a row is kept over rows that have a date. Deleting a theme also removes its
        /// connectimages row through that table's cascade.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.connectthemes (
 	connectthemeid varchar NOT NULL PRIMARY KEY,
 	tenantid varchar DEFAULT '{ConnectConstants.UnknownTenantId}' NOT NULL,
 	createdat timestamptz DEFAULT now(),
 	updatedat timestamptz DEFAULT now(),
 	createdby varchar NULL,
 	suffix varchar NULL,
 	backgroundcolor varchar NOT NULL,
 	fontcolor varchar NOT NULL,
 	accentcolor varchar NOT NULL,
 	showconnectingdialog bool NOT NULL,
 	CONSTRAINT unique_connectthemes_suffix UNIQUE (suffix),
  CONSTRAINT unique_connectthemes_tenantid UNIQUE (tenantid)
);

ALTER TABLE synergyconnect.connectthemes ADD COLUMN IF NOT EXISTS suffix varchar NULL;
ALTER TABLE synergyconnect.connectthemes ADD COLUMN IF NOT EXISTS tenantid varchar DEFAULT '{ConnectConstants.UnknownTenantId}' NOT NULL;
ALTER TABLE synergyconnect.connectthemes ALTER COLUMN createdat SET DEFAULT now();
ALTER TABLE synergyconnect.connectthemes ALTER COLUMN updatedat SET DEFAULT now();

DO $$
BEGIN
  IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints WHERE constraint_schema = 'synergyconnect' AND table_name = 'connectthemes' AND constraint_name = 'unique_connectthemes_suffix'
  ) THEN
    ALTER TABLE synergyconnect.connectthemes ADD CONSTRAINT unique_connectthemes_suffix UNIQUE (suffix);
  END IF;
END $$;

UPDATE synergyconnect.connectthemes SET suffix = connectthemeid WHERE suffix is null;

-- Clean up duplicate records for same tenantid, keeping the latest one (by updatedat)
DELETE FROM synergyconnect.connectthemes
WHERE connectthemeid IN (
  SELECT connectthemeid
  FROM (
    SELECT connectthemeid,
           ROW_NUMBER() OVER (PARTITION BY tenantid ORDER BY updatedat DESC, createdat DESC) as rn
    FROM synergyconnect.connectthemes
  ) ranked
  WHERE rn > 1
);

DO $$
BEGIN
  IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints WHERE constraint_schema = 'synergyconnect' AND table_name = 'connectthemes' AND constraint_name = 'unique_connectthemes_tenantid'
  ) THEN
    ALTER TABLE synergyconnect.connectthemes ADD CONSTRAINT unique_connectthemes_tenantid UNIQUE (tenantid);
  END IF;
END $$;";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
