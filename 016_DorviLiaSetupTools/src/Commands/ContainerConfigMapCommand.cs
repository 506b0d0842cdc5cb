/*
 * Exposes the connectcontainerconfigmap mode. Execute passes the detected OS type, the parsed
 * arguments, the help flag and this class's logger to
 * ConnectContainerConfigMapper.RunConfigMapper, then reports success. Exceptions from the mapper
 * are not caught here. They reach the dispatcher, which logs them and returns false.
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
    class ContainerConfigMapCommand : ISetupCommand
    {
        private readonly ILogger<ContainerConfigMapCommand> _logger;

        public ContainerConfigMapCommand(ILogger<ContainerConfigMapCommand> logger)
        {
            _logger = logger;
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            ConnectContainerConfigMapper.RunConfigMapper(Helper.GetOsType(), arguments, isHelp, _logger);
            return Task.FromResult(true);
        }
    }
}
