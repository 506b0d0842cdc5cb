/*
 * Handles WEBEX_INTEGRATION_ACTIVATION jobs. It claims the job, takes the client ID, client secret
 * and JWT from the payload, and activates a Webex workspace through IWebexIntegrationManager. The
 * credentials returned by the activation are serialized to JSON and encrypted, and that encrypted
 * string becomes the job result. Missing values end the job with "Parameter missing". An exception
 * during activation, serialization or encryption ends the job with the exception message.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;


namespace DorviLia.JobSystem

{
    public class WebexIntegrationActivationJobHandler : IJobHandler
    {
        private readonly ILogger<WebexIntegrationActivationJobHandler> _logger;

        private readonly IJobManager _jobManager;
        private readonly IWebexIntegrationManager _webexIntegrationManager;


        public WebexIntegrationActivationJobHandler(IJobManager jobManager, IWebexIntegrationManager webexIntegrationManager, ILogger<WebexIntegrationActivationJobHandler> logger)
        {
            _jobManager = jobManager;
            _webexIntegrationManager = webexIntegrationManager;
            _logger = logger;
        }


        public JobType JobType => JobType.WEBEX_INTEGRATION_ACTIVATION;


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

            // This is posted before the parameter check, so a job that then fails with "Parameter
            // missing" still shows this progress message first.
            _jobManager.UpdateProgress(job.JobId, "Starting to activate Webex connection");

            var payload = _jobManager.GetPayload<WebexAuthActivationPayload>(job);
            var clientId = payload.activationPayload.clientId;
            // Only the secret is decrypted; the client ID and JWT are used as stored.
            var clientSecret = EncryptionHelper.tryDecrypt(payload.activationPayload.clientSecret);
            var jwt = payload.activationPayload.jwt;
            var isFedramp = payload.IsFedramp;
            

            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret) || string.IsNullOrEmpty(jwt))
            {
                _jobManager.CompleteInError(job.JobId, "Parameter missing");
                return;
            }

            // This is null when the payload carries no proxy details.
            var proxy = payload.ProxyServerDetails?.ToWebProxy();

            try
            {
                // Whatever object ActivateWorkspace returns is serialized here. The JSON is stored
                // in the job only after the encryption below.
                var credentialsJson = JsonConvert.SerializeObject(await _webexIntegrationManager.ActivateWorkspace(clientId, clientSecret, jwt, proxy, isFedramp));

                //Encrypt credentials
                credentialsJson = EncryptionHelper.Encrypt(credentialsJson);

                _jobManager.Complete(job.JobId, credentialsJson, "Integration created");
            }
            catch (Exception e)
            {
                _jobManager.CompleteInError(job.JobId, "Failed to activate Webex workspace, " + e.Message);
            }
        }
    }
}
