/*
 * Moves WHITELIST entries from tenantsipdomains into tenantcallingsipwhitelists, deletes them from
 * the source table, and then drops the type and whitelist columns.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2017DataMigrationTenantsipdomainsToTenantcallingsipwhitelists : SimpleScriptBase, IDbSqlScript
    {
        public S2017DataMigrationTenantsipdomainsToTenantcallingsipwhitelists(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2017;

        public override string Name => nameof(S2017DataMigrationTenantsipdomainsToTenantcallingsipwhitelists);

        public override bool IsRepeatable => true;

        /// <summary>
        /// The copy runs inside a DO block that first checks the type column still exists. Once the
        /// columns are dropped, a rerun skips the block and the DROP COLUMN IF EXISTS statements do
        /// nothing. The copy has to come before the drops because it reads both columns.
        /// </summary>
        protected override string Script =>
@"DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_schema = 'synergyconnect' AND table_name = 'tenantsipdomains' AND column_name = 'type') THEN
        IF EXISTS (SELECT 1 FROM synergyconnect.tenantsipdomains WHERE type = 'WHITELIST') THEN
            INSERT INTO synergyconnect.tenantcallingsipwhitelists (tenantid, calling_sip_pattern)
            SELECT tenantid, whitelist
              FROM synergyconnect.tenantsipdomains
             WHERE type = 'WHITELIST';

             DELETE FROM synergyconnect.tenantsipdomains WHERE type = 'WHITELIST';
        END IF;
    END IF;
END $$;

ALTER TABLE synergyconnect.tenantsipdomains DROP COLUMN IF EXISTS type;
ALTER TABLE synergyconnect.tenantsipdomains DROP COLUMN IF EXISTS whitelist;";

        public string SqlScript => Script;
    }
}
