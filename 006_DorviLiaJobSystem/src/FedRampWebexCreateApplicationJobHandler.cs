/*
 * Creates a Webex integration application on the US government Webex API and returns its client
 * credentials as the job result. Run claims the job and decrypts the access token from the
 * payload. It then calls GetNewApplication, which builds a proxy-aware HttpClient, serializes the
 * request body and posts it with the token as a Bearer header. A null result completes the job in
 * error; otherwise the new client id and secret are stored as a WebexAuth.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using System.Web;
using System.Net;


namespace DorviLia.JobSystem;

public class FedRampWebexCreateApplicationJobHandler : IJobHandler
    {
        private readonly ILogger<FedRampWebexCreateApplicationJobHandler> _logger;
        private readonly IJobManager          _jobManager;

        public FedRampWebexCreateApplicationJobHandler(
            IJobManager          jobManager, 
            ILogger<FedRampWebexCreateApplicationJobHandler> logger)
        {
            _jobManager           = jobManager;
            _logger               = logger;
        }

        public JobType JobType => JobType.FedRampWebexCreateApplication;
        
        public async Task Run(Job job, CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before the job is claimed.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // When the job cannot be taken, the handler logs and returns without touching the
            // payload.
            if (_jobManager.TakeJob(job.JobId))
            {
                _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
            }
            else
            {
                _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                return;
            }
            
            _jobManager.UpdateProgress(job.JobId, "Starting to create new fedRAMP application.");
            
            fedRAMPWebexApplicationPayload payload = _jobManager.GetPayload<fedRAMPWebexApplicationPayload>(job);
            payload.connection.accessToken = EncryptionHelper.tryDecrypt(payload.connection.accessToken);
            WebProxy? proxy = payload.ProxyServerDetails?.ToWebProxy();
            // Exceptions from sending the request, such as the 14-second client timeout, are not
            // caught in this class and propagate out of Run.
            WebexApplicationsDTO? httpResponse = await GetNewApplication(payload.connection, proxy);
            if (httpResponse == null)
            {
                // Null covers both a non-success HTTP status and a response body that deserializes
                // to null.
                _jobManager.CompleteInError(job.JobId, "Could not create a new application. Check your access token is still valid.");
                return;
            }
            
            WebexAuth webexAuth = new WebexAuth()
            {
                webexClientId = httpResponse.clientId,
                webexClientSecret = httpResponse.clientSecret
            };
            // Only the client id and secret from the response are kept in the job result.
            _jobManager.Complete(job.JobId, webexAuth, "Created new application.");
            
        }
        
        
        private async Task<WebexApplicationsDTO>
            GetNewApplication(fedRAMPWebexApplicationRequest requestParams, WebProxy? proxy = null)
        {
            // A new client and handler are built for each application request.
            HttpClient client = GetHttpClient(proxy);
            string args = GetNewApplicationRequestJson(requestParams);
            WebexApplicationsDTO webexApplication = await PostApplicationRequest(client, args, requestParams.accessToken);
            return webexApplication;
        }
        
        
        private async Task<WebexApplicationsDTO> PostApplicationRequest(HttpClient httpClient, string serialisedArguments, string accessToken)
        {
            // The request always goes to the applications endpoint on the api-usgov host, whatever
            // the payload contains.
            const string? uri = $"https://api-usgov.webex.com/v1/applications";
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri) {   
                Content = new StringContent(serialisedArguments, System.Text.Encoding.UTF8, "application/json")
            };  
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response = await httpClient.SendAsync(httpRequestMessage);
            // The body is read before the status check so the response text of a failure can be
            // logged.
            string? stuff = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.JalviviaError($"Failed to use BookingList. Details = {stuff}");
                return null;
            }
            WebexApplicationsDTO? webexApplication = JsonConvert.DeserializeObject<WebexApplicationsDTO>(stuff);
            return webexApplication;
        }

        private HttpClient GetHttpClient(WebProxy? proxy = null)
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            // Certificate revocation checking follows the CERTIFICATE_REVOCATION_CHECK environment
            // variable, and the proxy is set only when one is passed.
            httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK");
            if (proxy != null)
            {
                httpClientHandler.Proxy = proxy;
            }
            // Passing true makes the client dispose the wrapped handler chain along with itself.
            HttpClient httpClient = new HttpClient(new LoggingHttpRequestHandler(httpClientHandler), true);
            httpClient.Timeout = TimeSpan.FromSeconds(14);
            return httpClient;
        }
        
        
        private string GetNewApplicationRequestJson(fedRAMPWebexApplicationRequest requestParams)
        {
            List<string> UriList = new List<string> { HttpUtility.UrlDecode(requestParams.redirectUri) };
            // The same fixed scope list is requested for every application; none of it comes from
            // the payload.
            var scopes = new List<string>
            {
                "meeting:schedules_read",
                "meeting:schedules_write",
                "meeting:recordings_read",
                "meeting:recordings_write",
                "spark:xapi_statuses",
                "spark:xapi_commands",
                "spark-admin:devices_read",
                "spark-admin:devices_write",
                "spark-compliance:rooms_read",
                "spark-compliance:team_memberships_read",
                "spark-compliance:teams_read",
                "spark:calls_write",
            };
            // The anonymous object's property names become the JSON keys; type is always
            // "integration" and description is always empty.
            var jsonReq = new
            {
                type = "integration",
                name = requestParams.connectionName,
                description = "",
                contactEmail = requestParams.contactEmail,
                companyName = requestParams.companyName,
                redirectUris = UriList,
                scopes = scopes
            };
            string body = JsonConvert.SerializeObject(jsonReq);
            return body;
        }
        
        /// <summary>
        /// Filled by Newtonsoft.Json from the applications response; Run reads only clientId and
        /// clientSecret.
        /// </summary>
        public class WebexApplicationsDTO
        {
            public bool isNative { get; set; }
            public string id { get; set; }
            public string friendlyId { get; set; }
            public string type { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string orgId { get; set; }
            public string contactEmail { get; set; }
            public string companyName { get; set; }
            public List<string> redirectUrls { get; set; }
            public List<string> scopes { get; set; }
            public string clientId { get; set; }
            public string clientSecret { get; set; }
            public bool isFeatured { get; set; }
            public string submissionStatus { get; set; }
            public string createdBy { get; set; }
            public DateTime created { get; set; }
            public DateTime modified { get; set; }
        }
    }
