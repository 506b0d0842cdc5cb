/*
 * Builds CoreMeetingsBridgeClient instances from the database connection factory, configuration,
 * health status service, endpoint status checker, gateway URI cache and logger that are injected
 * through the primary constructor and held in fields. Each CreateClient call returns a new client,
 * and every client shares these same injected objects. The factory also registers as a hosted
 * service, but its start and stop hooks complete at once and run no background work.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.EndpointsManagement;
using DorviLia.ConferenceControl.NotificationsManagement;

namespace DorviLia.ConferenceControl.CoreBridge.CoreDBbridge
{
    public class CoreMeetingsBridgeFactory(
        IHttpClientFactory httpClientFactory,
        IDbConnectionFactory dbConnectionFactory,
        ConferenceControl.Models.Config.Config config,
        HealthStatusService healthStatusService,
        EndpointStatusChecker endpointStatusChecker,
        GatewayUriCache gatewayUriCache,
        ILogger<CoreMeetingsBridgeFactory> logger)
        : ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient>, IHostedService
    {
        private readonly IDbConnectionFactory dbConnectionFactory = dbConnectionFactory;
        private ConferenceControl.Models.Config.Config Config = config;
        private NotificationsManagement.HealthStatusService HealthStatusService = healthStatusService;
        private EndpointsManagement.EndpointStatusChecker EndpointStatusChecker = endpointStatusChecker;
        private GatewayUriCache gatewayUriCache = gatewayUriCache;
        public IHttpClientFactory HttpClientFactory { get; } = httpClientFactory;
        private ILogger<CoreMeetingsBridgeFactory> _logger = logger;

        public ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient> CreateClient(string serverAddress, string username, string password)
        {
            // The client is built only from the injected dependencies captured in the fields
            // above. The same shared instances are handed to every client this factory creates.
            return new CoreMeetingsBridgeClient(dbConnectionFactory, Config, _logger, HealthStatusService, EndpointStatusChecker, gatewayUriCache);
        }

        /// <summary>
        /// Hosted-service hooks finish immediately, so host start and shutdown never wait on this
        /// factory.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
