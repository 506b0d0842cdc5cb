/*
 * Implements getconnectmigrationscripts by writing
 * ConnectDatabaseMigrationScripsHandler.CompleteMigrationScript to standard output, so the script
 * can be captured by redirecting the tool's output. It reports success unless creating the handler
 * or reading the property throws.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.Database.FightclubScripts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.SetupTools.Commands
{
    class GetMigrationScriptsCommand : ISetupCommand
    {
        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            var connectDatabaseMigrationScriptsHandler = new ConnectDatabaseMigrationScripsHandler();

            var extractedString = connectDatabaseMigrationScriptsHandler.CompleteMigrationScript;

            Console.WriteLine(extractedString);

            return Task.FromResult(true);
        }
    }
}
