/*
 * Creates the devices table, which links each device to a tenant and keeps each video system id
 * and SIP URI unique.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2024DeviceTable : SimpleScriptBase, IDbSqlScript
    {
        public S2024DeviceTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2024;

        public override string Name => nameof(S2024DeviceTable);

        public override bool IsRepeatable => true;

        /// <summary>
        /// sipUri is nullable, and PostgreSQL unique indexes treat NULLs as distinct by default, so
        /// many devices may have no SIP URI. The two ALTER statements add the timestamp columns to
        /// a table created without them, and NOT NULL DEFAULT now() fills existing rows with the
        /// migration time.
        /// </summary>
        protected override string Script =>
@"CREATE TABLE IF NOT EXISTS synergyconnect.devices (
  id TEXT NOT NULL,
  tenantId TEXT NOT NULL,
  suiteVideoSystemId TEXT NOT NULL,
  sipUri TEXT NULL,
  lobbyAutoAdmit bool NOT NULL,
  PRIMARY KEY (id),
  FOREIGN KEY (tenantId) REFERENCES synergyconnect.tenants(TenantId)
);

CREATE UNIQUE INDEX IF NOT EXISTS devices_suitevideosystemid_idx ON synergyconnect.devices (suiteVideoSystemId);
CREATE UNIQUE INDEX IF NOT EXISTS devices_sipuri_idx ON synergyconnect.devices (sipUri);
CREATE INDEX IF NOT EXISTS idx_devices_tenantid ON synergyconnect.devices (TenantId);

ALTER TABLE synergyconnect.devices ADD COLUMN IF NOT EXISTS createdAt timestamptz NOT NULL DEFAULT now();
ALTER TABLE synergyconnect.devices ADD COLUMN IF NOT EXISTS modifiedAt timestamptz NOT NULL DEFAULT now();";

        public string SqlScript => Script;
    }
}
