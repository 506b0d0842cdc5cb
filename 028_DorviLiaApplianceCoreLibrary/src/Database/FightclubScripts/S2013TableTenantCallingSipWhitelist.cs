
/*
 * Defines a repeatable migration that creates synergyconnect.tenantcallingsipwhitelists, holding
 * calling SIP patterns per tenant, with an index on tenantid. Nothing makes a pair of tenant and
 * pattern unique, so the same pattern can be stored twice.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2013TableTenantCallingSipWhitelist(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2013;
        public override string Name => "S2013TableTenantCallingSipWhitelist";
        public override bool IsRepeatable => true;
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.tenantcallingsipwhitelists
(
    id INT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    tenantid varchar NOT NULL,
    calling_sip_pattern varchar
);

CREATE INDEX IF NOT EXISTS idx_tenantcallingsipwhitelists_tenantid ON synergyconnect.tenantcallingsipwhitelists (tenantid);";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
