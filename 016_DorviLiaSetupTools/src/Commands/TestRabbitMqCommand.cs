/*
 * Runs the RabbitMQ connection test as a setup command. It reads the credentials from environment
 * variables, gives them, the OS type and the logger factory to a disposable
 * RabbitMqConnectionTester, and passes along the arguments and help flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;

namespace DorviLia.SetupTools.Commands
{
    /// <summary>
    /// Connects once to RabbitMQ with the RABBITMQ_* settings (from /envs and the environment) and logs the outcome.
    /// </summary>
    class TestRabbitMqCommand : ISetupCommand
    {
        private readonly ILoggerFactory _loggerFactory;

        public TestRabbitMqCommand(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            // Must come first, because the credentials helper on the next line reads only
            // environment variables, which this call fills from the envs file.
            ContainerTools.LoadEnvsFileAndSetEnvironmentVariables();

            var rabbitMqCredentials = RabbitMqCredentialsHelper.GetRabbitMqCredentialsFromEnvironmentVariables();

            using var runner = new RabbitMqConnectionTester(rabbitMqCredentials, Helper.GetOsType(), _loggerFactory);
            runner.Run(arguments, isHelp);
            // Always reports success; the result of the connection attempt is not used here.
            return Task.FromResult(true);
        }
    }
}
