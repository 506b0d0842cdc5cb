/*
 * Applies a license by handing the command arguments and help flag to LicenseInjector. The
 * injector gets the current operating system type, the database connection factory and a logger of
 * its own, and it is disposed after use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.OperatingSystems;

namespace DorviLia.SetupTools.Commands
{
    class SetLicenseCommand : ISetupCommand
    {
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly ILoggerFactory _loggerFactory;

        public SetLicenseCommand(IDbConnectionFactory dbConnectionFactory, ILoggerFactory loggerFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _loggerFactory = loggerFactory;
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            // Any exception from the injector propagates to the caller. Otherwise the command
            // always reports true.
            using var runner = new LicenseInjector(Helper.GetOsType(), _dbConnectionFactory, _loggerFactory.CreateLogger<LicenseInjector>());
            runner.Run(arguments, isHelp);
            return Task.FromResult(true);
        }
    }
}
