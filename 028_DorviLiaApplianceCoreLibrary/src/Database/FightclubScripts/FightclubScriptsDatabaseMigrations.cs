/*
 * Registers the Connect migration scripts with the DatabaseMigrations base, which is given the
 * bootstrap data, the logger and the names "telvaro" and "Unknown". If the environment variable
 * USE_OLD_CONNECT_MIGRATION_SCRIPTS is "true" in any letter case, five older scripts are
 * registered. Otherwise all 26 scripts from ConnectDatabaseMigrationScripsHandler are registered,
 * in that handler's order.
 */
using System;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts;

public class FightclubScriptsDatabaseMigrations : DatabaseMigrations
{
    private readonly ILogger<FightclubScriptsDatabaseMigrations> _logger;

    public FightclubScriptsDatabaseMigrations(BootstrapPersistentData bsd, ILogger<FightclubScriptsDatabaseMigrations> logger) :
        base(bsd, logger, "telvaro", "Unknown")
    {
        this._logger = logger;
        // An unset variable gives null, the ?. makes the comparison null, and "== true" turns that
        // into false, so the new scripts are the default. "TRUE" selects the old set, but "1" or
        // "yes" does not.
        var useOldConnectMigrationScripts = Environment.GetEnvironmentVariable("USE_OLD_CONNECT_MIGRATION_SCRIPTS")?.Equals("true", StringComparison.CurrentCultureIgnoreCase) == true;
        if (useOldConnectMigrationScripts)
        {
            this._logger.JalviviaInformation(  "Using the OLD connect migration scripts");
            // Connect db scripts
            RegisterScript(new TempOldMigrationScripts.s2101_CreateFightclubSchema(Bootstrap));
            // The old scripts are built from the base class's Bootstrap property, while the new
            // ones below use the constructor's bsd argument.
            RegisterScript(new TempOldMigrationScripts.s2102_MigrateToNewUriColumn(Bootstrap));
            RegisterScript(new TempOldMigrationScripts.S2103DataMigrationGatewaySearchableColumns(Bootstrap));
            RegisterScript(new TempOldMigrationScripts.S2104DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity(Bootstrap));
            RegisterScript(new TempOldMigrationScripts.S2105CallingWhitelistTableWithDataMigration(Bootstrap));
        }
        else
        {
            this._logger.JalviviaInformation(  "Using the NEW connect migration scripts");// Now on now on default.  
            // Registration follows the handler's list order, so S2001 is registered first and
            // S2026 last.
            var connectScripts = new ConnectDatabaseMigrationScripsHandler(bsd);
            foreach (var connectMigrationScript in connectScripts.ConnectMigrationScripts)
            {
                RegisterScript(connectMigrationScript);
            }
        }
    }
}
