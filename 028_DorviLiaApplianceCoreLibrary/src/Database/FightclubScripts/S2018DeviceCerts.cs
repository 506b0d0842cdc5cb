/*
 * Creates the devicecerts table, which holds at most one certificate row per pair of device URI
 * and tenant.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2018DeviceCerts : SimpleScriptBase, IDbSqlScript
    {
        public S2018DeviceCerts(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2018;

        public override string Name => nameof(S2018DeviceCerts);

        public override bool IsRepeatable => true;

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so the trailing ALTER
        /// adds certificateCloudEnvironment to a devicecerts table that already existed without it.
        /// On a rerun both statements do nothing.
        /// </summary>
        protected override string Script =>
@"CREATE TABLE IF NOT EXISTS synergyconnect.devicecerts (
  id TEXT DEFAULT uuid_generate_v4() PRIMARY KEY,
  deviceUri TEXT NOT NULL,
  tenantId TEXT NOT NULL,
  certificate TEXT NOT NULL,
  certificatePassword TEXT NULL,
  certificateCloudEnvironment TEXT NULL,
  createdAt timestamptz NOT NULL DEFAULT now(),
  modifiedAt timestamptz NOT NULL DEFAULT now(),
  UNIQUE (deviceUri, tenantId)
);

ALTER TABLE synergyconnect.devicecerts ADD COLUMN IF NOT EXISTS certificateCloudEnvironment TEXT;";

        public string SqlScript => Script;
    }
}
