/*
 * Creates the lobbycerts table and makes tenantId unique, so each tenant has at most one lobby
 * certificate.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2020LobbyCerts : SimpleScriptBase, IDbSqlScript
    {
        public S2020LobbyCerts(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2020;

        public override string Name => nameof(S2020LobbyCerts);

        public override bool IsRepeatable => true;

        /// <summary>
        /// The unique constraint is added in a DO block that first looks it up by name and table in
        /// pg_constraint. ADD CONSTRAINT alone fails when the constraint already exists, which
        /// would break reruns of this repeatable script.
        /// </summary>
        protected override string Script =>
@"CREATE TABLE IF NOT EXISTS synergyconnect.lobbycerts (
  id TEXT DEFAULT uuid_generate_v4() PRIMARY KEY,
  tenantId TEXT NOT NULL,
  certificate TEXT NOT NULL,
  certificatePassword TEXT NULL,
  certificateCloudEnvironment TEXT NULL,
  createdAt timestamptz NOT NULL DEFAULT now(),
  modifiedAt timestamptz NOT NULL DEFAULT now()
);

DO $$
BEGIN
  IF NOT EXISTS (
    SELECT 1
    FROM pg_constraint
    WHERE conname = 'lobbycerts_tenantid_key'
      AND conrelid = 'synergyconnect.lobbycerts'::regclass
  ) THEN
    ALTER TABLE synergyconnect.lobbycerts
      ADD CONSTRAINT lobbycerts_tenantid_key UNIQUE (tenantId);
  END IF;
END $$;";

        public string SqlScript => Script;
    }
}
