/*
 * Creates the synergyconnect schema, defines the update_modified_column trigger function that
 * later tables such as tenants rely on, and drops gatewaycallmetadata. Every statement is
 * idempotent, so the script can be repeated.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts;

public class S2001ConnectCore : SimpleScriptBase, IDbSqlScript
{
    public S2001ConnectCore(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 2001;
    public override string Name => "S2001ConnectCore";
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    public override bool IsRepeatable => true;
    /// <summary>
    /// The trigger sets modifiedat_utc only when some column really changed. An update that changes
    /// nothing returns OLD, so the stored timestamp is not bumped.
    /// </summary>
    protected override string Script => @"CREATE SCHEMA IF NOT EXISTS synergyconnect;

CREATE OR REPLACE FUNCTION update_modified_column()
RETURNS TRIGGER AS $$
BEGIN
IF row(NEW.*) IS DISTINCT FROM row(OLD.*) THEN
    NEW.modifiedat_utc = timezone('utc'::text, now());
    RETURN NEW;
ELSE
    RETURN OLD;
END IF;
END;
$$ language 'plpgsql';

DROP TABLE IF EXISTS synergyconnect.gatewaycallmetadata;";

    /// <summary>
    /// SqlScript exposes the script text so the handler can add it to the combined migration
    /// script.
    /// </summary>
    public string SqlScript => Script;
}
