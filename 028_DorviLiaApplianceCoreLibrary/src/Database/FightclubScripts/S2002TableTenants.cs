/*
 * Creates or upgrades synergyconnect.tenants, attaches the modification-time trigger, and upserts
 * a placeholder tenant row. Every step is guarded or idempotent, so the script can be repeated.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts;

public class S2002TableTenants : SimpleScriptBase, IDbSqlScript
{
    public S2002TableTenants(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 2002;
    public override string Name => "S2002TableTenants";
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    public override bool IsRepeatable => true;
    /// <summary>
    /// The ALTER statements bring tables that already existed in line, because CREATE TABLE IF NOT
    /// EXISTS skips existing tables. The trigger is checked in information_schema because CREATE
    /// TRIGGER has no IF NOT EXISTS. The uuid_generate_v4 defaults require that function to exist.
    /// On a rerun, the placeholder insert hits ON CONFLICT (Id) and only refreshes ModifiedAt_utc.
    /// </summary>
    protected override string Script => @"CREATE TABLE IF NOT EXISTS synergyconnect.tenants (
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    TenantId TEXT UNIQUE NOT NULL DEFAULT uuid_generate_v4(),
    compacttenantid TEXT,
    CustomerName TEXT NOT NULL,
    ContractId TEXT UNIQUE NOT NULL,
    Active BOOLEAN DEFAULT FALSE,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now()
);

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.triggers WHERE trigger_schema = 'synergyconnect' AND trigger_name = 'update_tenants_modtime') THEN
        CREATE TRIGGER update_tenants_modtime BEFORE UPDATE ON synergyconnect.tenants FOR EACH ROW EXECUTE PROCEDURE update_modified_column();
    END IF;
END $$;

ALTER TABLE synergyconnect.tenants ADD COLUMN IF NOT EXISTS compacttenantid TEXT;

ALTER TABLE synergyconnect.tenants ALTER COLUMN CreatedAt_utc TYPE timestamptz USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();
ALTER TABLE synergyconnect.tenants ALTER COLUMN ModifiedAt_utc TYPE timestamptz USING ModifiedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN ModifiedAt_utc set DEFAULT now();

INSERT INTO synergyconnect.tenants (Id, tenantId,CustomerName,ContractId,Active,CreatedAt_utc,ModifiedAt_utc)
  VALUES ('unknown-id', 'unknown-tenant-id', 'unknown-customer-name', 'unknown-contract-id', false,  current_timestamp, current_timestamp)
  ON CONFLICT (Id)
  DO UPDATE SET ModifiedAt_utc = current_timestamp;
";
    /// <summary>
    /// SqlScript exposes the script text so the handler can add it to the combined migration
    /// script.
    /// </summary>
    public string SqlScript => Script;
}
