
/*
 * Defines a repeatable migration for synergyconnect.tenantsipdomains, which maps each source SIP
 * domain to at most one tenant and bars a fixed list of domains from the table.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2012TableTenantSipDomains(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2012;
        public override string Name => "S2012TableTenantSipDomains";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// The listed domains must be deleted before the CHECK is added, because ADD CONSTRAINT
        /// validates existing rows and fails if any listed domain remains. The check matches exact
        /// strings, so the same domain in different letter case passes. A NULL fromsipdomain also
        /// passes, and the UNIQUE rule allows any number of NULLs. The id column is GENERATED
        /// ALWAYS, so an insert that supplies it is rejected unless it uses OVERRIDING SYSTEM
        /// VALUE.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.tenantsipdomains (
  id INT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
  fromsipdomain varchar,
  tenantid varchar NULL,
  CreatedAt_utc timestamptz DEFAULT now(),
  ModifiedAt_utc timestamptz DEFAULT now(),
  UNIQUE(fromsipdomain)
);

DELETE FROM synergyconnect.tenantsipdomains
WHERE fromsipdomain IN ('webex.com', 'rooms.webex.com', 'usgov.webex.com', 'call.vg', 'joingw.com');

DO $$
BEGIN
  IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints
    WHERE constraint_schema = 'synergyconnect'
    AND table_name = 'tenantsipdomains'
    AND constraint_name = 'check_fromsipdomain_values'
  ) THEN
    ALTER TABLE synergyconnect.tenantsipdomains
    ADD CONSTRAINT check_fromsipdomain_values
    CHECK (fromsipdomain NOT IN ('webex.com', 'rooms.webex.com', 'usgov.webex.com', 'call.vg', 'joingw.com'));
  END IF;
END $$;";
        public string SqlScript => Script;
    }
}
