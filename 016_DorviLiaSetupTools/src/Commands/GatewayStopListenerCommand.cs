/*
 * Sends a stop-listener message for this media node to the gateway launcher over RabbitMQ. Execute
 * loads the envs file, builds RabbitMQ credentials from environment variables and connects the
 * shared client. It then publishes STOP_GET_GETWAY_LISTENER together with the MEDIA_NODE_IP value.
 * Only missing credentials return false; a missing IP or any exception is logged and still returns
 * true.
 */
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorviLia.SetupTools.Commands
{
    class GatewayStopListenerCommand : ISetupCommand
    {
        /// <summary>
        /// The host's singleton IRabbitClient. This command connects it but does not dispose it.
        /// </summary>
        IRabbitClient _rabbitClient;
        private readonly ILogger<GatewayStopListenerCommand> _logger;

        public GatewayStopListenerCommand(IRabbitClient rabbitClient, ILogger<GatewayStopListenerCommand> logger) 
        {
            _logger = logger;
            _rabbitClient = rabbitClient;
        }

        public async Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            // Placeholder, so the error log below has a value even when the failure comes before
            // MEDIA_NODE_IP is read.
            var mediaNodeIp = "NOT_SET";

            try
            {
                // Runs before every environment read below, so values it sets are visible to the
                // credential lookup and the MEDIA_NODE_IP read.
                ContainerTools.LoadEnvsFileAndSetEnvironmentVariables();

                var rabbitMqCredentials = RabbitMqCredentialsHelper.GetRabbitMqCredentialsFromEnvironmentVariables();
                if (rabbitMqCredentials == null)
                {
                    _logger.JalviviaError($"No RabbitMQ configuration found");
                    return false;
                }

                await _rabbitClient.TryInitializeConnectionUntilTimout(rabbitMqCredentials, default, 10);

                // Disposed when the try block exits, including on the early return for a missing
                // IP.
                using var gatewayLauncherServiceMessagePublisher = new ServiceMessagePublisher<string>(_rabbitClient, ServiceType.GATEWAY_LAUNCHER);

                mediaNodeIp = Environment.GetEnvironmentVariable("MEDIA_NODE_IP");

                if (string.IsNullOrWhiteSpace(mediaNodeIp))
                {
                    _logger.JalviviaWarning($"No media node IP provided. Remember to set the MEDIA_NODE_IP environment variable.");
                    return true;
                }
                
                _logger.JalviviaInformation($"Sending stop listen message to gateway launcher with IP {mediaNodeIp}");
                await gatewayLauncherServiceMessagePublisher.SendServiceMessage(GatewayLauncherMessage.STOP_GET_GETWAY_LISTENER.ToString(), mediaNodeIp);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"An error occured while trying to stop gateway launcher listener with IP {mediaNodeIp}");
            }

            return true;
        }


    }
}
