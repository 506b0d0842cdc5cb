/*
 * Opens the RabbitMQ connection during host startup, using the injected credentials and the
 * client's default timeout. A failure that is not a cancellation stops the whole application.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.RabbitMQ
{
    public class RabbitInitializeClientService : IHostedService
    {
        private readonly IRabbitClient _rabbitClient;
        private readonly RabbitMqCredentials _rabbitMqCredentials;
        private readonly IHostApplicationLifetime _lifetime;
        private readonly ILogger<RabbitInitializeClientService> _logger;

        public RabbitInitializeClientService(IRabbitClient rabbitClient, RabbitMqCredentials rabbitMqCredentials,
            IHostApplicationLifetime lifetime, ILogger<RabbitInitializeClientService> logger)
        {
            _rabbitClient = rabbitClient;
            _rabbitMqCredentials = rabbitMqCredentials;
            _lifetime = lifetime;
            _logger = logger;
        }

        /// <summary>
        /// Host startup waits for this call, so the app does not finish starting until the
        /// connection opens or the attempt fails.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _rabbitClient.TryInitializeConnectionUntilTimout(_rabbitMqCredentials, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                //Swallow exception
            }
            catch (Exception ex)
            {
                // Any other failure, such as the timeout exception, is logged and ends the
                // application instead of failing StartAsync.
                _logger.JalviviaError(ex, "Failed to initialize RabbitMq client, exiting");
                _lifetime.StopApplication();
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing is stopped here; closing the connection is left to the client's own
            // disposal.
            return Task.CompletedTask;
        }
    }
}
