/*
 * Defines a repeatable script that moves calling SIP whitelist entries out of
 * synergyconnect.tenantsipdomains into a table of their own. The constructor joins four SQL parts
 * in a fixed order. They create the table, copy and delete the rows whose type is 'WHITELIST',
 * drop the old type and whitelist columns, and index tenantid.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts.TempOldMigrationScripts;
   public class S2105CallingWhitelistTableWithDataMigration : SimpleScriptBase
   {
      private readonly string _fullScript;

      public override int Id { get { return 2105; } }

      public override string Name { get { return nameof(S2105CallingWhitelistTableWithDataMigration); } }

      public override bool IsRepeatable { get { return true; } }

      protected override string Script { get { return _fullScript; } }

    public S2105CallingWhitelistTableWithDataMigration(BootstrapPersistentData bsd) : base(bsd)
    {
      // Field initializers run before the constructor body, so all four parts are already set
      // here. The copy must come before the column drop because it reads both columns.
      _fullScript = _scriptCreateTableCallingSipWhitelists
                  + _scriptMigrateOldData
                  + _scriptDropObsoletedColumns
                  + _scriptCreateIndexes;
    }


    private readonly string _scriptCreateTableCallingSipWhitelists = @"CREATE TABLE IF NOT EXISTS synergyconnect.tenantcallingsipwhitelists
(
    id INT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    tenantid varchar NOT NULL,
    calling_sip_pattern varchar
);
";

    /// <summary>
    /// After the first run the type column is gone, so the information_schema check skips the copy.
    /// For example, three WHITELIST rows for one tenant become three rows in the new table and are
    /// deleted from the source.
    /// </summary>
    private readonly string _scriptMigrateOldData = @"DO $$
BEGIN
    -- Only run data migration if the old 'type' column exist on the sip domains table
    IF EXISTS (
        SELECT 1
        FROM information_schema.columns
        WHERE table_schema = 'synergyconnect'
          AND table_name = 'tenantsipdomains'
          AND column_name = 'type'
    ) THEN
        IF EXISTS (SELECT 1 FROM synergyconnect.tenantsipdomains WHERE type = 'WHITELIST') THEN
            INSERT INTO synergyconnect.tenantcallingsipwhitelists (tenantid, calling_sip_pattern)
            SELECT tenantid, whitelist
              FROM synergyconnect.tenantsipdomains
             WHERE type = 'WHITELIST';

             DELETE FROM synergyconnect.tenantsipdomains WHERE type = 'WHITELIST';
        END IF;
    END IF;
END $$;
";

    private readonly string _scriptDropObsoletedColumns = @"ALTER TABLE synergyconnect.tenantsipdomains DROP COLUMN IF EXISTS type;
ALTER TABLE synergyconnect.tenantsipdomains DROP COLUMN IF EXISTS whitelist;
";

    private readonly string _scriptCreateIndexes = @"CREATE INDEX IF NOT EXISTS idx_tenantcallingsipwhitelists_tenantid ON synergyconnect.tenantcallingsipwhitelists (tenantid);
";
   }
