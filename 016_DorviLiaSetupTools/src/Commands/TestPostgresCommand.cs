/*
 * Runs the PostgreSQL connection test as a setup command. It builds a disposable
 * PostgresConnectionTester from the current OS type, the STIG helper and a typed logger, then
 * passes it the arguments and the help flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.OperatingSystems;

namespace DorviLia.SetupTools.Commands
{
    /// <summary>
    /// Connects once to the main application database with the bootstrap settings and logs the outcome.
    /// </summary>
    class TestPostgresCommand : ISetupCommand
    {
        private readonly IStigHelper _stigHelper;
        private readonly ILoggerFactory _loggerFactory;

        public TestPostgresCommand(IStigHelper stigHelper, ILoggerFactory loggerFactory)
        {
            _stigHelper = stigHelper;
            _loggerFactory = loggerFactory;
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            using var runner = new PostgresConnectionTester(Helper.GetOsType(), _stigHelper, _loggerFactory.CreateLogger<PostgresConnectionTester>());
            runner.Run(arguments, isHelp);
            // Returns true whatever the test does, because Run's result is not read; the outcome
            // shows up only in the tester's logging.
            return Task.FromResult(true);
        }
    }
}
