/*
 * Handles WEBEX_DEVICES jobs. It claims the job, decrypts the payload's connection and asks
 * IWebexIntegrationManager for the Webex devices reachable with those credentials. A missing
 * client ID, client secret or refresh token ends the job with "Parameter missing" before any
 * lookup is made. A null result completes the job successfully with no data. An exception from the
 * lookup ends the job in error with the exception message.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Attributes;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Utils;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem
{
    [PendingRemoval("Can be removed whenever ConfigV1 is removed")]
    public class WebexDevicesJobHandler : IJobHandler
    {
        private readonly ILogger<WebexDevicesJobHandler> _logger;

        private readonly IJobManager _jobManager;
        private readonly IWebexIntegrationManager _webexIntegrationManager;


        public WebexDevicesJobHandler(IJobManager jobManager, IWebexIntegrationManager webexIntegrationManager, ILogger<WebexDevicesJobHandler> logger)
        {
            _jobManager = jobManager;
            _webexIntegrationManager = webexIntegrationManager;
            _logger = logger;
        }


        public JobType JobType => JobType.WEBEX_DEVICES;


        public async Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            
            if (_jobManager.TakeJob(job.JobId))
            {
                _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
            }
            else
            {
                _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                return;
            }

            var payload = _jobManager.GetPayload<WebexConnectionPayload>(job);
            // Decrypt changes the connection in place. The client secret then also goes through
            // tryDecrypt, and only the local variable holds that result.
            payload.Connection.Decrypt();
            var clientId = payload.Connection.webexClientId;
            var clientSecret = EncryptionHelper.tryDecrypt(payload.Connection.webexClientSecret);
            var refreshToken = payload.Connection.refreshToken;
            // True for either FedRAMP connection type.
            var isFedramp = payload.Connection.ConnectionType == ConnectionType.CISCO_FEDRAMP_WEBEX || payload.Connection.ConnectionType == ConnectionType.CISCO_FEDRAMP_MANIFEST;
            // This is null when the payload has no proxy details.
            var proxyServer = payload.ProxyServerDetails?.ToWebProxy();

            // The check runs after decryption, so it applies to the values that are actually sent
            // to the lookup.
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret) ||
                string.IsNullOrEmpty(refreshToken))
            {
                _jobManager.CompleteInError(job.JobId, "Parameter missing");
                return;
            }

            _jobManager.UpdateProgress(job.JobId, "Starting to get Webex Video Systems");

            try
            {
                var result =
                    await _webexIntegrationManager.GetWebexDevices(clientId, clientSecret, refreshToken, proxyServer, isFedramp);

                // A null result counts as a successful completion with null data, not as an error.
                if (result == null)
                {
                    _jobManager.Complete(job.JobId, null, "No Video Systems found.");
                    return;
                }


                _jobManager.Complete(job.JobId, result,
                    "Loading Finished. " + result.Count + " Video Systems found.");
            }
            catch (Exception e)
            {
                _jobManager.CompleteInError(job.JobId, "Failed getting Webex Devices: " + e.Message);
            }
        }
    }
}
