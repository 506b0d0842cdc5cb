/*
 * Handles WEBEX_DEVICES_CAPABILITIES jobs. After claiming the job, it decrypts the client secret
 * in the payload, builds a WebexCommands client from the connection details and sets up its proxy.
 * It then checks each listed device for sensors and completes the job with a map from device ID to
 * result. Progress messages are posted before setup, after setup and for each device. A device
 * whose check returns null counts as false. Neither Run nor TestDevices catches exceptions, so
 * these propagate out of Run without completing the job.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Attributes;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Core.Integrations;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem
{
    [PendingRemoval("Can be removed whenever ConfigV1 is removed")]
    public class WebexDevicesCapabilitiesJobHandler : IJobHandler
    {
        private readonly ILogger<WebexDevicesCapabilitiesJobHandler> _logger;

        private readonly IJobManager jobManager;
        private readonly IDbConnectionFactory dbConnectionFactory;
        private readonly IEndpointConfigInformation _webexEndpointInformation;
        /// <summary>
        /// This field is not readonly, because TestDevices replaces it on every call; it holds the
        /// client of the most recent run.
        /// </summary>
        private WebexCommands WebexCommands;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILoggerFactory _loggerFactory;


        public WebexDevicesCapabilitiesJobHandler(IJobManager jobManager, IDbConnectionFactory dbConnectionFactory,
            IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
        {
            this.jobManager = jobManager;
            this.dbConnectionFactory = dbConnectionFactory;
            _webexEndpointInformation = webexEndpointInformation;
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<WebexDevicesCapabilitiesJobHandler>();
        }


        public JobType JobType => JobType.WEBEX_DEVICES_CAPABILITIES;


        public async Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            
            if (jobManager.TakeJob(job.JobId))
            {
                _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
            }
            else
            {
                _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                return;
            }

            jobManager.UpdateProgress(job.JobId, "Starting to test Webex Video System capabilities");

            WebexDevicecapabilitesPayload payload = jobManager.GetPayload<WebexDevicecapabilitesPayload>(job);
            // Overwrites the secret in the payload object itself, so TestDevices reads the
            // decrypted value from that same payload.
            payload.Connection.webexClientSecret = EncryptionHelper.tryDecrypt(payload.Connection.webexClientSecret);

            Dictionary<string, bool> result = await TestDevices(payload, job);

            if (result == null)
            {
                jobManager.Complete(job.JobId, null, "No Video Systems found.");
            }
            else
            {
                jobManager.Complete(job.JobId, result,
                    "Loading Finished. " + result.Count + " Video Systems checked.");
            }
        }

        private async Task<Dictionary<string, bool>> TestDevices(WebexDevicecapabilitesPayload payload, Job job)
        {
            // isFedramp is true for either FedRAMP connection type and false for every other type.
            var isFedramp = payload.Connection.ConnectionType == ConnectionType.CISCO_FEDRAMP_WEBEX || payload.Connection.ConnectionType == ConnectionType.CISCO_FEDRAMP_MANIFEST;

            WebexCommands = new WebexCommands(dbConnectionFactory, _webexEndpointInformation, _httpClientFactory,
                payload.Connection.webexClientId, payload.Connection.webexClientSecret, payload.Connection.refreshToken, isFedramp, null, _loggerFactory.CreateLogger<WebexCommands>());
            var proxyServer = payload.ProxyServerDetails?.ToWebProxy();
            // Called before the device loop, so every sensor check runs after the clients have
            // been set up. A null proxy is passed when the payload has no proxy details.
            WebexCommands.SetupHttpClientsWithProxy(proxyServer);

            // This message is posted after client setup and before any device is checked.
            jobManager.UpdateProgress(job.JobId, "Got access token");

            Dictionary<string, bool> returnData = new Dictionary<string, bool>();
            var counter = 1;

            foreach (var deviceId in payload.DeviceIds)
            {
                // The counter starts at 1, so three devices give the messages 1/3, 2/3 and 3/3.
                jobManager.UpdateProgress(job.JobId,
                    $"Getting capabilities for {counter}/{payload.DeviceIds.Length} selected endpoints");

                bool? deviceCapabilities = await WebexCommands.CheckForSensors(deviceId);

                // The indexer overwrites existing keys. A duplicated device ID therefore yields
                // one entry holding its last result, and result.Count can be lower than
                // DeviceIds.Length.
                returnData[deviceId] = deviceCapabilities ?? false;
                counter++;
            }

            return returnData;
        }
    }
}
