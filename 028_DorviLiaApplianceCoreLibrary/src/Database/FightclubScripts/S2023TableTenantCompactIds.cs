/*
 * Creates tenantcompactids together with its modified-time trigger, type check and indexes. It
 * then moves any compacttenantid values out of tenants into the new table as AUTO rows and drops
 * that column.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2023TableTenantCompactIds : SimpleScriptBase, IDbSqlScript
    {
        public S2023TableTenantCompactIds(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2023;

        public override string Name => nameof(S2023TableTenantCompactIds);

        public override bool IsRepeatable => true;

        /// <summary>
        /// Compact ids are deleted with their tenant through ON DELETE CASCADE. The trigger and the
        /// check constraint are looked up by name first, because creating either one a second time
        /// fails. The partial unique index allows many CUSTOM ids but at most one AUTO id per
        /// tenant. The copy skips null or empty values, and ON CONFLICT (id) skips ids already
        /// present. The column is dropped inside the same guard, so a rerun finds no column and
        /// skips the block.
        /// </summary>
        protected override string Script =>
@"CREATE TABLE IF NOT EXISTS synergyconnect.tenantcompactids (
  id TEXT PRIMARY KEY,
  type TEXT NOT NULL,
  tenantid TEXT NOT NULL REFERENCES synergyconnect.tenants(TenantId) ON DELETE CASCADE,
  createdat_utc TIMESTAMPTZ NOT NULL DEFAULT now(),
  modifiedat_utc TIMESTAMPTZ NOT NULL DEFAULT now()
);

DO $$
BEGIN
  IF NOT EXISTS (SELECT 1 FROM information_schema.triggers WHERE trigger_schema = 'synergyconnect' AND trigger_name = 'update_tenantcompactids_modtime') THEN
    CREATE TRIGGER update_tenantcompactids_modtime BEFORE UPDATE ON synergyconnect.tenantcompactids FOR EACH ROW EXECUTE PROCEDURE update_modified_column();
  END IF;
END $$;

DO $$
BEGIN
  IF NOT EXISTS (
    SELECT 1
    FROM pg_constraint
    WHERE conname = 'tenantcompactids_type_check'
      AND conrelid = 'synergyconnect.tenantcompactids'::regclass
  ) THEN
    ALTER TABLE synergyconnect.tenantcompactids
      ADD CONSTRAINT tenantcompactids_type_check
      CHECK (type IN ('AUTO', 'CUSTOM'));
  END IF;
END $$;

CREATE INDEX IF NOT EXISTS tenantcompactids_tenantid_idx ON synergyconnect.tenantcompactids (tenantid);
CREATE UNIQUE INDEX IF NOT EXISTS tenantcompactids_auto_per_tenant_idx ON synergyconnect.tenantcompactids (tenantid) WHERE type = 'AUTO';

DO $$
BEGIN
  IF EXISTS (
    SELECT 1
    FROM information_schema.columns
    WHERE table_schema = 'synergyconnect'
      AND table_name = 'tenants'
      AND lower(column_name) = 'compacttenantid'
  ) THEN
    INSERT INTO synergyconnect.tenantcompactids (id, type, tenantid, createdat_utc, modifiedat_utc)
    SELECT compacttenantid, 'AUTO', tenantid, createdat_utc, modifiedat_utc
    FROM synergyconnect.tenants
    WHERE compacttenantid IS NOT NULL
      AND compacttenantid <> ''
    ON CONFLICT (id) DO NOTHING;

    ALTER TABLE synergyconnect.tenants DROP COLUMN IF EXISTS compacttenantid;
  END IF;
END $$;";

        public string SqlScript => Script;
    }
}
