/*
 * Runs the tenantcreate mode by creating a ConnectTenantManager for the detected OS type and
 * passing it the parsed arguments; the help flag is not forwarded. The manager is disposed when
 * Execute returns. Any exception it throws propagates to the dispatcher, which logs it and reports
 * failure.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorviLia.SetupTools.Commands
{
    class CreateTenantCommand : ISetupCommand
    {
        private readonly ILoggerFactory _loggerFactory;

        public CreateTenantCommand(ILoggerFactory loggerFactory) {
            _loggerFactory = loggerFactory;
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            using ConnectTenantManager connectTenantManager = new ConnectTenantManager(Helper.GetOsType(), _loggerFactory);
            connectTenantManager.RunInner(arguments);
            return Task.FromResult(true);
        }
    }
}
