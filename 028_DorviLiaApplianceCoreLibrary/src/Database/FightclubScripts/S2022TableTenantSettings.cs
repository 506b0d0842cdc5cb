/*
 * Creates tenantsettings, which holds one optional value per tenant and setting key.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2022TableTenantSettings : SimpleScriptBase, IDbSqlScript
    {
        public S2022TableTenantSettings(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2022;

        public override string Name => nameof(S2022TableTenantSettings);

        public override bool IsRepeatable => true;

        /// <summary>
        /// The composite primary key rejects a second row for the same tenant and key, and the
        /// foreign key rejects settings for any tenant id not found in tenants. IF NOT EXISTS makes
        /// reruns no-ops.
        /// </summary>
        protected override string Script =>
@"CREATE TABLE IF NOT EXISTS synergyconnect.tenantsettings (
  tenantid TEXT NOT NULL,
  settingkey TEXT NOT NULL,
  settingvalue TEXT NULL,
  createdat_utc TIMESTAMPTZ NOT NULL DEFAULT now(),
  modifiedat_utc TIMESTAMPTZ NOT NULL DEFAULT now(),
  PRIMARY KEY (tenantid, settingkey),
  FOREIGN KEY (tenantid) REFERENCES synergyconnect.tenants(TenantId)
);";

        public string SqlScript => Script;
    }
}
