/*
 * Runs the database migration through RunDatabaseMigration for the current operating system. It
 * passes the command arguments and help flag straight through and disposes the runner afterwards.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.OperatingSystems;

namespace DorviLia.SetupTools.Commands
{
    class MigrateDatabaseCommand : ISetupCommand
    {
        private readonly ILoggerFactory _loggerFactory;

        public MigrateDatabaseCommand(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            // The command reports true whenever Run returns without throwing.
            using var runner = new RunDatabaseMigration(_loggerFactory, Helper.GetOsType());
            runner.Run(arguments, isHelp);
            return Task.FromResult(true);
        }
    }
}
