/*
 * Serves the configuration tool's HTTP API behind a token authentication scheme, for testing
 * connections to video systems, bridges, calendars and gateways, and for Webex, Poly and license
 * jobs. Most actions hand work to the job manager. A POST encrypts secrets in its payload, lets
 * the proxy helper attach the matching proxy settings, and returns the id from StartJob. A paired
 * GET then waits on that id with GetJob, adds a LoadingStatus message on timeout or failure, and
 * decrypts a completed result. Other actions pass a job type and payload to GetJob and wait for
 * the result in the same request. The rest call bridge clients directly, through a WebProxy built
 * from the stored proxy details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.Connections;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.ConfigTool.Models;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Config.Library.Models.VideoSystems;
using System.Net;
using DorviLia.Config.Library.Models.Pexip;
using DorviLia.Config.Library.Bridges;
using DorviLia.DalroTra.Models;
using DorviLia.DalroTra.Enums;
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Utils;
using ConnectionsHelper = DorviLia.Config.Library.Utils.ConnectionsHelper;
using DorviLia.Config.Library.DB;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.DalroTra.Client.Enums;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.ConfigTool.Code;

namespace DorviLia.ConfigTool.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    public class ExternalController : ControllerBase
    {
        /// <summary>
        /// Reads and parses stored configuration values by numeric ConfigIds key, such as the
        /// connections list, the local license and the rooms list.
        /// </summary>
        private readonly IDbHandler _dbHandler;
        /// <summary>
        /// Starts jobs, returning a long id, and waits on them through GetJob, either by id or by
        /// job type plus payload.
        /// </summary>
        private readonly IJobManager _jobManager;
        /// <summary>
        /// Supplies the list of installed services, which gives the application version for license
        /// requests.
        /// </summary>
        private readonly ICoreDbHandler _coreDbHandler;
        /// <summary>
        /// Copies stored proxy settings for a given ConfigIds area into a payload's proxy details
        /// before the payload goes to a job or a bridge.
        /// </summary>
        private readonly IProxyDetailsHelper _proxyHelper;
        private readonly ICiscoEndpointReader _ciscoEndpointReader;
        /// <summary>
        /// Receives errors from proxy construction and Cisco system information reads.
        /// </summary>
        private readonly ILogger<ExternalController> _logger;
        /// <summary>
        /// Resolves the passwords and secrets on incoming payloads and connections against stored
        /// values before they are used.
        /// </summary>
        private readonly PasswordAndSecretsHelper _passwordHelper;
        /// <summary>
        /// Only consulted by GetCiscoSystemInformation, to decide whether IP tracking is allowed.
        /// </summary>
        private readonly IStigHelper _stigHelper;

        /// <summary>
        /// All dependencies come from dependency injection; the controller keeps no other state
        /// between requests.
        /// </summary>
        public ExternalController(IDbHandler dbHandler, IJobManager jobManager, ICoreDbHandler coreDbHandler, IProxyDetailsHelper proxyHelper, ICiscoEndpointReader ciscoEndpointReader, PasswordAndSecretsHelper passwordHelper, IStigHelper stigHelper, ILogger<ExternalController> logger)
        {
            _logger = logger;
            _dbHandler = dbHandler;
            _jobManager = jobManager;
            _coreDbHandler = coreDbHandler;
            _proxyHelper = proxyHelper;
            _ciscoEndpointReader = ciscoEndpointReader;
            _passwordHelper = passwordHelper;
            _stigHelper = stigHelper;
        }

        /// <summary>
        /// Takes the Webex client secret from the WEBEX_CLIENT_SECRET environment variable,
        /// overwriting any value in the request, encrypts it, adds Webex proxy settings and starts
        /// an activation job. The returned id is polled with GetWebexActivationByJobId.
        /// </summary>
        [HttpPost("ActivateWebexIntegration")]
        public long ActivateWebexIntegration([FromBody] WebexAuthActivationPayload activationPayload)
        {
            // Set Api Client settings
            string clientSecret = System.Environment.GetEnvironmentVariable("WEBEX_CLIENT_SECRET");
            activationPayload.activationPayload.clientSecret = EncryptionHelper.Encrypt(clientSecret);

            _proxyHelper.SetProxyDetails(activationPayload, ConfigIds.ProxyWebexSettings);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.WebexActivateIntegration), activationPayload);
        }

        /// <summary>
        /// Same job as ActivateWebexIntegration, except the client secret is the one the caller
        /// sent, encrypted in place before the job starts.
        /// </summary>
        [HttpPost("ActivateWebexManifest")]
        public long ActivateWebexManifest([FromBody] WebexAuthActivationPayload activationPayload)
        {
            // Grab secret from payload
            activationPayload.activationPayload.clientSecret = EncryptionHelper.Encrypt(activationPayload.activationPayload.clientSecret);

            _proxyHelper.SetProxyDetails(activationPayload, ConfigIds.ProxyWebexSettings);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.WebexActivateIntegration), activationPayload);
        }

        [HttpGet("GetWebexActivationByJobId")]
        public JobResponse GetWebexActivationByJobId(long jobId)
        {
            // The 7 sits where sibling pollers pass a variable named timeoutSecs, so this poll
            // gives the job the least time of the activation and test pollers.
            var response = _jobManager.GetJob<JobResponse>(jobId, 7);
            
            if (response.Status == JobResponse.JobStatus.Timeout)
                response.LoadingStatus = "Job Service did not respond in a timely fashion. Please ensure the Job Service is running.";
            else if (response.Status == JobResponse.JobStatus.Failed)
                response.LoadingStatus = "Failed to activate Webex - please check \"Activation code\"";
            // Only a Complete job has its result decrypted; a timed-out or failed job keeps its
            // raw result, and only the status message is set.
            if (response.Status == JobResponse.JobStatus.Complete)
                response.Job.JobResult = EncryptionHelper.Decrypt(response.Job.JobResult);
            // Blanks the stored payload before returning, so the request data (including the
            // encrypted client secret) is not echoed back to the caller.
            if (response.Job != null)
                response.Job.PayLoad = string.Empty;

            return response;
        }

        /// <summary>
        /// Finds the Webex connection used for device lookups. It parses the saved connections JSON
        /// and picks the first connection that has one of the five Webex types, lists
        /// SynergyCloudIntegration among its API integrations, is enabled, and has Connected set to
        /// true. It returns null when nothing is stored or nothing matches.
        /// </summary>
        private WebexConnection GetWebexConnection()
        {
            // Blocks on the asynchronous config read with .Result, because this helper and its
            // callers are synchronous.
            string connectionsString = _dbHandler.GetConfigValue((int)ConfigIds.connections).Result;
            if (string.IsNullOrEmpty(connectionsString))
                return null;

            List<Connection> connectionList = ConnectionsHelper.GetConnections(connectionsString);
            if (!connectionList.Any(c => (c.ConnectionType == ConnectionType.WebexCalendar || c.ConnectionType == ConnectionType.WebexMessaging || c.ConnectionType == ConnectionType.WebexDevices || c.ConnectionType == ConnectionType.WebexCloudIntegrations || c.ConnectionType == ConnectionType.WebexAppIntegrations) && c.ApiIntegration.Contains(APIIntegration.SynergyCloudIntegration) && c.Enabled && (c.Connected != null && c.Connected.Value)))
                return null;

            // The 'as' cast gives null if the first match is a Connection that is not a
            // WebexConnection, so callers must treat null as "no usable Webex connection".
            return connectionList.FirstOrDefault(c => (c.ConnectionType == ConnectionType.WebexCalendar || c.ConnectionType == ConnectionType.WebexMessaging || c.ConnectionType == ConnectionType.WebexDevices || c.ConnectionType == ConnectionType.WebexCloudIntegrations || c.ConnectionType == ConnectionType.WebexAppIntegrations) && c.ApiIntegration.Contains(APIIntegration.SynergyCloudIntegration) && c.Enabled && (c.Connected != null && c.Connected.Value)) as WebexConnection;
        }

        /// <summary>
        /// Starts one job that tests every listed video system. The whole list is serialized to
        /// JSON and encrypted as a single string, so the job receives every password inside that
        /// blob, not as separate fields.
        /// </summary>
        [HttpPost("connectionTestAll")]
        public long connectionTestAll(List<VideoSystemVM> VideoSystems)
        {
            //check all sentinel values in videosystems list, update them with saved password versions if present
            _passwordHelper.CheckVideoSystemsPassword(VideoSystems);
            string videoSystemsString = JsonConvert.SerializeObject(VideoSystems);
            videoSystemsString = EncryptionHelper.Encrypt(videoSystemsString);

            WebexConnection webexConnection = null;
            // The stored Webex connection is looked up only when at least one system is a Webex
            // endpoint; otherwise the payload carries a null WebexConnection.
            if (VideoSystems.Any(v => v.EndpointType == EndpointTypes.Webex))
            {
                webexConnection = GetWebexConnection();
                if (webexConnection != null)
                {
                    // Encrypted in place on the object just returned by GetWebexConnection, so the
                    // job receives the secret in encrypted form.
                    webexConnection.webexClientSecret = EncryptionHelper.Encrypt(webexConnection.webexClientSecret);
                }
            }

            // Carries two sets of proxy details, the video system proxy for direct endpoints and
            // the Webex proxy for cloud lookups, because one run may reach both.
            var payload = new ConnectionTestAllPayload
            {
                DirectProxyDetails = _proxyHelper.GetProxyServerDetails(ConfigIds.ProxyVideoSystem),
                WebexProxyDetails = _proxyHelper.GetProxyServerDetails(ConfigIds.ProxyWebexSettings),
                VideoSystemsString = videoSystemsString,
                WebexConnection = webexConnection
            };

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.ConnectionTestAll), payload);
        }

        [HttpGet("GetConnectionTestAllByJobId")]
        public JobResponse GetConnectionTestAllByJobId(long jobId)
        {
            // boost timeout
            int timeoutSecs = 600;
            var response = _jobManager.GetJob<JobResponse>(jobId, timeoutSecs);

            if (response.Status == JobResponse.JobStatus.Timeout)
                response.LoadingStatus = "Job Service did not respond in a timely fashion. Please ensure the Job Service is running.";
            else if (response.Status == JobResponse.JobStatus.Failed)
                response.LoadingStatus = "Failed to test all connections. Please try again.";
            if (response.Status == JobResponse.JobStatus.Complete)
                response.Job.JobResult = EncryptionHelper.Decrypt(response.Job.JobResult);
            if (response.Job != null)
                response.Job.PayLoad = string.Empty;

            return response;
        }

        /// <summary>
        /// Encrypts the Webex client secret in the submitted connection, adds Webex proxy settings,
        /// and starts an authorisation job whose id is polled with GetWebexAuthByJobId.
        /// </summary>
        [HttpPost("CreateWebexAuthJob")]
        public long CreateWebexAuthJob([FromBody] WebexAuthPayload connection)
        {
            connection.connection.webexClientSecret = EncryptionHelper.Encrypt(connection.connection.webexClientSecret);

            _proxyHelper.SetProxyDetails(connection, ConfigIds.ProxyWebexSettings);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.WebexAuth), connection);
        }

        [HttpGet("GetWebexAuthByJobId")]
        public JobResponse GetWebexAuthByJobId(long jobId)
        {
            // don't wait around for Webex auth
            int timeoutSecs = 30;
            // Unlike the activation and test-all pollers, this returns the job's result and
            // payload as stored, without decrypting or clearing them.
            var response = _jobManager.GetJob<JobResponse>(jobId, timeoutSecs);

            if (response.Status == JobResponse.JobStatus.Timeout)
                response.LoadingStatus = "Job Service did not respond in a timely fashion. Please ensure the Job Service is running.";
            else if (response.Status == JobResponse.JobStatus.Failed)
                response.LoadingStatus = "Failed to authorise Webex - please check \"Client ID\" and \"Client Secret\"";

            return response;
        }

        /// <summary>
        /// Encrypts the supplied access token, adds Webex proxy settings and starts a job that
        /// creates a fedRAMP Webex application; the id is polled with
        /// GetfedRAMPWebexApplicationByJobId.
        /// </summary>
        [HttpPost("CreatefedRAMPWebexApplicationJob")]
        public long CreatefedRAMPWebexApplicationJob([FromBody] fedRAMPWebexApplicationPayload connection)
        {
            connection.connection.accessToken = EncryptionHelper.Encrypt(connection.connection.accessToken);

            _proxyHelper.SetProxyDetails(connection, ConfigIds.ProxyWebexSettings);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.fedRAMPWebexCreateApplication), connection);
        }

        [HttpGet("GetfedRAMPWebexApplicationByJobId")]
        public JobResponse GetfedRAMPWebexApplicationByJobId(long jobId)
        {
            // don't wait around for Webex application
            int timeoutSecs = 30;
            // Like the Webex auth poller, the response comes back with its result and payload
            // untouched; only the status message is added.
            var response = _jobManager.GetJob<JobResponse>(jobId, timeoutSecs);

            if (response.Status == JobResponse.JobStatus.Timeout)
                response.LoadingStatus = "Job Service did not respond in a timely fashion. Please ensure the Job Service is running.";
            else if (response.Status == JobResponse.JobStatus.Failed)
                response.LoadingStatus = "Failed to obtain a new application - please check your Access Token is valid.";

            return response;
        }

        /// <summary>
        /// Builds the proxy for direct calls to a video system. It first writes the
        /// ProxyVideoSystem settings into the payload, then creates a WebProxy only if details were
        /// found. A null return means the video system is called with no proxy.
        /// </summary>
        private WebProxy GetVideoSystemWebProxy(EndpointConnectionTest payload)
        {
            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyVideoSystem);

            WebProxy webProxy = null;
            if (payload.ProxyServerDetails != null)
            {
                try
                {
                    Uri uri = new Uri(string.Format("{0}:{1}", payload.ProxyServerDetails.Address, payload.ProxyServerDetails.Port));

                    ICredentials credentials = new NetworkCredential(payload.ProxyServerDetails.Username, payload.ProxyServerDetails.Password);

                    // The true argument bypasses the proxy for local addresses, and the null means
                    // there is no bypass list.
                    webProxy = new WebProxy(uri, true, null, credentials);
                }
                catch (Exception ex)
                {
                    // A bad address or port is only logged, and the method falls back to a null
                    // proxy, so the request goes ahead without a proxy instead of failing.
                    _logger.JalviviaError($"Failed to create proxy for video system {ex}");
                }
            }
            
            return webProxy;
        }

        /// <summary>
        /// Reads system information from an endpoint and, for some endpoint types, adds
        /// configuration warnings and the HTTP feedback slot flag from a background job. The
        /// returned Success flag reflects only the direct read, not the job.
        /// </summary>
        [HttpPost("GetCiscoSystemInformation")]
        public async Task<DorviLia.JobSystem.RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse> GetCiscoSystemInformation([FromBody] EndpointConnectionTest payload)
        {
            // Built before the password check below, because proxy details come from stored
            // settings, not from the endpoint's credentials.
            var webProxy = GetVideoSystemWebProxy(payload);

            var response = new DorviLia.JobSystem.RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse
            {
                Success = false
            };

            payload = _passwordHelper.CheckSingleVideoSystem(payload);

            try
            {
                // PexipGDSCodian and GenericSIP endpoints are read through the injected Cisco
                // reader and then go on to the configuration job below.
                if (payload.EndpointType == (int)EndpointTypes.PexipGDSCodian || payload.EndpointType == (int)EndpointTypes.GenericSIP)
                {
                    response.SystemInformation =
                        await _ciscoEndpointReader.GetSystemInformation(payload.ip, payload.username, payload.password, webProxy);
                    response.Success = true;
                }
                else
                {
                    // Any other endpoint type is read synchronously through CiscoIXEndpoint and
                    // returns at once. It skips the configuration job and leaves IpTrackingAllowed
                    // unset.
                    response.SystemInformation = CiscoIXEndpoint.GetSystemInformation(payload.ip, payload.username, payload.password, webProxy, _logger);
                    response.Success = true;
                    return response;
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged and does not end the request. Execution falls through to
                // the configuration job with Success still false.
                _logger.JalviviaError(ExceptionHelper.GetFormattedException(ex));
                _logger.JalviviaInformation($"Failed to get GetCiscoSystemInformation for {payload.ip}");
            }

            // issue config job
            var jobPayload = new VideoSystemCredentialsPayload
            {
                IP = payload.ip,
                Username = payload.username,
                Password = EncryptionHelper.Encrypt(payload.password)
            };

            // The job gets its own copy of the video system proxy settings, because jobPayload is
            // a new object, separate from the request payload.
            _proxyHelper.SetProxyDetails(jobPayload, ConfigIds.ProxyVideoSystem);

            int timeoutSecs = 300;
            CiscoConfigurationResponse result;
            // Asks the job manager again every 100 milliseconds while the job is NotStarted,
            // Running or Pending. Each call may wait up to 300 seconds, so the request holds its
            // thread until the job reaches a final state.
            do
            {
                result = _jobManager.GetJob<CiscoConfigurationResponse, VideoSystemCredentialsPayload>(JobTypeNames.GetJobType(JobType.CiscoConfigurationValues), jobPayload, timeoutSecs, 7);
                System.Threading.Thread.Sleep(100);
            } while (result.Status == JobResponse.JobStatus.NotStarted || result.Status == JobResponse.JobStatus.Running || result.Status == JobResponse.JobStatus.Pending);

            // Warnings and the feedback slot flag are copied only from a Complete job with a
            // non-empty result; any other outcome leaves the response as the direct read left it.
            if (result.Status == JobResponse.JobStatus.Complete)
            {
                if (!string.IsNullOrEmpty(result.Job.JobResult))
                {
                    response.ConfigurationWarnings = result.Configuration.Warnings;
                    response.SystemInformation.HasHttpFeedbackSlots = result.Configuration.HasHttpFeedbackSlots;
                }
            }

            // IP tracking is reported as allowed exactly when STIG mode is off.
            response.IpTrackingAllowed = !_stigHelper.IsStigModeEnabled();
            return response;
        }

        /// <summary>
        /// Asks a Pexip bridge for its locations, using MCU proxy settings and the credentials in
        /// the request as they arrive, with no password check or decryption step.
        /// </summary>
        [HttpPost("PexipGetLocations")]
        public PexipSystemLocationResponse PexipGetLocations([FromBody] McuConnectionTest payload)
        {
            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyMcuSettings);

            WebProxy webProxy = null;
            if (payload.ProxyServerDetails != null)
            {
                Uri uri = new Uri(string.Format("{0}:{1}", payload.ProxyServerDetails.Address, payload.ProxyServerDetails.Port));
                ICredentials credentials = new NetworkCredential(payload.ProxyServerDetails.Username, payload.ProxyServerDetails.Password);
                webProxy = new WebProxy(uri, true, null, credentials);
            }
            var client = new BridgePexip(payload.Connection.address, payload.Connection.username, payload.Connection.password, webProxy, _logger);

            return client.GetLocations();
        }

        /// <summary>
        /// Tests a gateway tenant key and secret through a background job. The returned id is
        /// polled with GatewayConnectionTestById.
        /// </summary>
        [HttpPost("StartGatewayConnectionTest")]
        public long GatewayConnectionTest([FromBody] GatewayConnectionTestModel model)
        {
            // Wraps the tenant key and secret in a temporary gateway connection of type
            // SynergyGateway, carrying the caller's Id. This lets the password helper handle it
            // like a stored connection.
            SynergyCloudSecurity security = new SynergyCloudSecurity()
            {
                GatewayTenantKey = model.TenantId,
                GatewayTenantSecret = model.ClientSecret
            };

            var connectionBase = new GatewayCloudConnection()
            {
                Id = model.Id,
                GatewaySecurity = security,
                ConnectionType = ConnectionType.SynergyGateway
            };

            _passwordHelper.CheckSingleConnectionSecretOrPassword(connectionBase);

            // Copies the secret back from the temporary connection after the helper has processed
            // it, so the job gets the resolved value instead of what the caller sent.
            model.ClientSecret = connectionBase.GatewaySecurity.GatewayTenantSecret;
            // Uses tryEncrypt here rather than the Encrypt call used elsewhere in this controller.
            model.ClientSecret = EncryptionHelper.tryEncrypt(model.ClientSecret);

            _proxyHelper.SetProxyDetails(model, ConfigIds.ProxyGatewayValidationSettings);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.GatewayConnectionTest), model);            
        }

        [HttpGet("GatewayConnectionTestById")]
        public JobResponse GatewayConnectionTestById(long jobId)
        {
            int timeoutSecs = 30;
            // Gateway tests get 30 seconds, the same as the Webex auth and fedRAMP pollers.
            var response = _jobManager.GetJob<JobResponse>(jobId, timeoutSecs);

            if (response.Status == JobResponse.JobStatus.Timeout)
                response.LoadingStatus = "GatewayConnectionTest: Job Service did not respond in a timely fashion. Please ensure the Job Service is running.";
            else if (response.Status == JobResponse.JobStatus.Failed)
                response.LoadingStatus = "GatewayConnectionTest: Job Service resulted with error. Probably, not all fields has been validated properly";

            return response;
        }

        /// <summary>
        /// Runs a calendar server test and waits for it within the same request, returning the
        /// job's response directly instead of a job id.
        /// </summary>
        [HttpPost("CalendarConnectionTest")]
        public JobResponse CalendarConnectionTest([FromBody] ConnectionTypeConfig payload)
        {
            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyAnyCalendarSettings);

            // The helper returns the base connection type, so the cast restores the calendar view
            // model type. It only works if the helper returns that same kind of object.
            payload.Connection = (CalendarConnectionTypeViewModel)_passwordHelper.CheckSingleConnectionSecretOrPassword(payload.Connection);

            int timeoutSecs = 180;
            return _jobManager.GetJob<JobResponse, ConnectionTypeConfig>(JobTypeNames.GetJobType(JobType.CalendarServerTest), payload, timeoutSecs, 7);
        }

        [HttpPost("CalendarClean")]
        public long CalendarClean()
        {
            // The clean-up job needs no input, so an empty string is sent as its payload.
            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.CalendarClean), string.Empty);
        }

        /// <summary>
        /// Starts a calendar resync job. For example, an empty address gives ResyncAllCalendars
        /// true and an empty list. "room@site" gives false with one entry. A 300-character address
        /// gives false with an empty list, because the length check drops it but it is not empty.
        /// </summary>
        [HttpPost("RoomResync")]
        public long RoomResync(string address = "")
        {
            var cals = new List<string>();
            if (!string.IsNullOrEmpty(address) && address.Length < 256)
            {
                cals.Add(address);
            }

            var payload = new TriggerCalendarResyncPayload()
            {
                ResyncAllCalendars = string.IsNullOrEmpty(address),
                CalendarsToResync = cals
            };

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.TriggerCalendarResync), payload);
        }

        /// <summary>
        /// Discovers the nodes behind an Acano/Codian bridge. Before connecting, it resolves the
        /// stored password, decrypts the connection in place and builds the MCU proxy.
        /// </summary>
        [HttpPost("DiscoverNodes")]
        public List<CMSNode> DiscoverNodes([FromBody] McuConnectionTest payload)
        {
            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyMcuSettings);

            payload.Connection = (MCU)_passwordHelper.CheckSingleConnectionSecretOrPassword(payload.Connection);
            // Decrypt is applied to the connection object itself, so its credentials are in
            // readable form when handed to the bridge client below.
            payload.Connection.Decrypt();

            WebProxy webProxy = null;
            if (payload.ProxyServerDetails != null)
            {
                Uri uri = new Uri(string.Format("{0}:{1}", payload.ProxyServerDetails.Address, payload.ProxyServerDetails.Port));
                ICredentials credentials = new NetworkCredential(payload.ProxyServerDetails.Username, payload.ProxyServerDetails.Password);
                webProxy = new WebProxy(uri, true, null, credentials);
            }

            // Any connection type other than AcanoCodian returns an empty list after the password
            // and proxy work, without contacting the bridge.
            if (payload.Connection.ConnectionType != ConnectionType.AcanoCodian)
            {
                return new List<CMSNode>();
            }

            var client = new BridgeAcano(payload.Connection.address, payload.Connection.username, payload.Connection.password, webProxy, _logger);

            return client.DiscoverNodes();
        }

        /// <summary>
        /// Unlike MCUConnectionTest, this runs the VCS client's ApiTest for any connection type,
        /// after the same password, decrypt and proxy steps.
        /// </summary>
        [HttpPost("CiscoVCSConnectionTest")]
        public bool CiscoVCSConnectionTest([FromBody] McuConnectionTest payload)
        {
            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyMcuSettings);

            payload.Connection = (MCU)_passwordHelper.CheckSingleConnectionSecretOrPassword(payload.Connection);
            payload.Connection.Decrypt();

            WebProxy webProxy = null;
            if (payload.ProxyServerDetails != null)
            {
                Uri uri = new Uri(string.Format("{0}:{1}", payload.ProxyServerDetails.Address, payload.ProxyServerDetails.Port));
                ICredentials credentials = new NetworkCredential(payload.ProxyServerDetails.Username, payload.ProxyServerDetails.Password);
                webProxy = new WebProxy(uri, true, null, credentials);
            }

            var client = new BridgeVCS(payload.Connection.address, payload.Connection.username, payload.Connection.password, webProxy, _logger);

            return client.ApiTest();
        }

        /// <summary>
        /// Runs the API test only for AcanoCodian connections; every other type returns false
        /// without a network call.
        /// </summary>
        [HttpPost("MCUConnectionTest")]
        public bool MCUConnectionTest([FromBody] McuConnectionTest payload)
        {
            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyMcuSettings);

            payload.Connection = (MCU)_passwordHelper.CheckSingleConnectionSecretOrPassword(payload.Connection);
            payload.Connection.Decrypt();

            WebProxy webProxy = null;
            if (payload.ProxyServerDetails != null)
            {
                Uri uri = new Uri(string.Format("{0}:{1}", payload.ProxyServerDetails.Address, payload.ProxyServerDetails.Port));
                ICredentials credentials = new NetworkCredential(payload.ProxyServerDetails.Username, payload.ProxyServerDetails.Password);
                webProxy = new WebProxy(uri, true, null, credentials);
            }

            switch (payload.Connection.ConnectionType)
            {
                case ConnectionType.AcanoCodian:
                    var acanoClient = new BridgeAcano(payload.Connection.address, payload.Connection.username, payload.Connection.password, webProxy, _logger);
                    return acanoClient.ApiTest();
                default:
                    return false;
            }
        }

        // internal method for getting software updates Payload
        private async Task<SoftwareUpdatesPayload> GetSoftwareUpdatesPayload(SynergyLicenseViewModel license)
        {
            // Builds the payload for license and software update jobs. With no installed services
            // it returns an empty payload, which RetrieveLicense rejects for lacking a version.
            // Otherwise it fills in product type, version, license, platform and domains.
            int configId = -1;

            var services = _coreDbHandler.GetServices();
            if (services.Count == 0)
            {
                return new SoftwareUpdatesPayload();
            }
            else
            {
                var payload = new SoftwareUpdatesPayload();
                configId = (int)ConfigIds.LocalLicense;

                Platforms? platform = null;
                platform = Platforms.Server;
                payload.productTypeID = ProductTypeIDs.Application;

                // application version number from database
                if (services.Any(s => s.Type == "config"))
                {
                    // The Any check compares case-sensitively with "config" but First lowercases.
                    // A service typed only "Config" fails the Any check, so versionNumber stays
                    // empty.
                    payload.versionNumber = services.First(s => s.Type.ToLower() == "config").Version;
                }

                // license comes from either the request or config
                if (license.Valid)
                {
                    // A valid license in the request wins. Otherwise the stored LocalLicense JSON
                    // is used when present, and the license stays null when nothing is stored.
                    payload.license = license;
                }
                else
                {
                    var xml = await _dbHandler.GetConfigValue(configId);
                    if (!string.IsNullOrEmpty(xml))
                    {
                        payload.license = JsonConvert.DeserializeObject<SynergyLicenseViewModel>(xml);
                    }
                }

                // The platform is set to Server just above, so Value never meets a null here.
                payload.platform = platform.Value;

                // domains
                Config.Library.Models.DatabaseModels.Config domains = await _dbHandler.GetConfig((int)ConfigIds.Rooms);
                List<RoomsViewModel> configIdRoomsVm = new List<RoomsViewModel>();

                if (domains.HasValue)
                    configIdRoomsVm = JsonConvert.DeserializeObject<List<RoomsViewModel>>(domains.Value);

                if (configIdRoomsVm != null)
                    // configIdRoomsVm seems to MUTATE THE ORDER OF THE DOMAINS, so we can't rely on the order from pulling the field. Let's order.
                    payload.Domains = string.Join(",", configIdRoomsVm.Select(x => x.Address.Split("@").LastOrDefault()).Distinct().OrderBy(x => x));

                return payload;
            }
        }

        /// <summary>
        /// Checks that the built payload has a version and a license that is valid and has an API
        /// key, then waits for the update information job in this request. No proxy details are
        /// added on this path.
        /// </summary>
        [HttpPost("RetrieveLicense")]
        public async Task<JobResponse> RetrieveLicense([FromBody] SynergyLicenseViewModel license)
        {
            // The sanity checks run on the built payload, so a stored license can satisfy them
            // even when the request's license is invalid.
            SoftwareUpdatesPayload payload = await GetSoftwareUpdatesPayload(license);

            // sanity checks on payload
            if (string.IsNullOrEmpty(payload.versionNumber))
            {
                return new JobResponse
                {
                    Status = JobResponse.JobStatus.Failed,
                    LoadingStatus = "No version number for the application"
                };
            }
            else if (payload.license == null || !payload.license.Valid || string.IsNullOrEmpty(payload.license.ApiKey))
            {
                return new JobResponse
                {
                    Status = JobResponse.JobStatus.Failed,
                    LoadingStatus = "No valid license"
                };
            }

            int timeoutSecs = 21600; // 6 hours
            return _jobManager.GetJob<JobResponse, SoftwareUpdatesPayload>(JobTypeNames.GetJobType(JobType.GetSoftwareUpdateInfo), payload, timeoutSecs, 7);
        }

        /// <summary>
        /// Starts the same update information job without the version and license checks, adding
        /// the server validation proxy, and returns the id for RetrieveLicenseById.
        /// </summary>
        [HttpPost("RetrieveLicenseFresh")]
        public async Task<long> RetrieveLicenseFresh([FromBody] SynergyLicenseViewModel license)
        {
            SoftwareUpdatesPayload payload = await GetSoftwareUpdatesPayload(license);

            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxySynergyServerValidation);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.GetSoftwareUpdateInfo), payload);
        }
        
        [HttpGet("RetrieveLicenseById")]
        public JobResponse RetrieveLicenseById(long jobId)
        {
            // Polls the job started by RetrieveLicenseFresh, with the same short wait value as the
            // Webex activation poller.
            return _jobManager.GetJob<JobResponse>(jobId, 7);
        }

        /// <summary>
        /// Fetches Webex devices and waits for the job in this request. When no usable Webex
        /// connection is configured, an empty response comes back without starting a job.
        /// </summary>
        [HttpPost("getWebexDevices")]
        public WebexDevicesJobResponse getWebexDevices()
        {
            var webexConnection = GetWebexConnection();
            if (webexConnection == null)
            {
                return new WebexDevicesJobResponse();
            }

            var payload = new WebexConnectionPayload
            {
                Connection = webexConnection,
            };

            // The secret is encrypted on the connection object that GetWebexConnection returned,
            // which now sits inside the payload.
            payload.Connection.webexClientSecret = EncryptionHelper.Encrypt(payload.Connection.webexClientSecret);

            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyWebexSettings);

            string jobTypeName = JobTypeNames.GetJobType(JobType.GetWebexDevices);
            int timeoutSecs = 3600;
            int webexTimeoutSec = 120;
            // Passes both values to the job manager: 3600 as timeoutSecs and 120 as the value
            // named webexTimeoutSec, in the position where other calls pass 7.
            return _jobManager.GetJob<WebexDevicesJobResponse, WebexConnectionPayload>(jobTypeName, payload, timeoutSecs, webexTimeoutSec);
        }

        /// <summary>
        /// Starts the same device job in the background. It returns -1 when no usable Webex
        /// connection exists, so callers must check for -1 before polling.
        /// </summary>
        [HttpPost("getFreshWebexDevices")]
        public long GetFreshWebexDevices()
        {
            var webexConnection = GetWebexConnection();
            if (webexConnection == null)
            {
                return -1;
            }

            var payload = new WebexConnectionPayload
            {
                Connection = webexConnection,
            };

            payload.Connection.webexClientSecret = EncryptionHelper.Encrypt(payload.Connection.webexClientSecret);

            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyWebexSettings);

            return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.GetWebexDevices), payload);
        }

        [HttpGet("getwebexdevicesbyjobid")]
        public WebexDevicesJobResponse GetWebexDevicesByJobId(long jobId)
        {
            int webexTimeoutSec = 120;
            // Waits up to 120 seconds on the device job started by getFreshWebexDevices.
            return _jobManager.GetJob<WebexDevicesJobResponse>(jobId, webexTimeoutSec);
        }
       

        /// <summary>
        /// Starts a capability test for the given Webex device ids, using the stored Webex
        /// connection with its secret encrypted. Like getFreshWebexDevices, it returns -1 when no
        /// connection is usable.
        /// </summary>
        [HttpPost("getWebexDeviceCapabilities")]
        public long getWebexDeviceCapabilities(string[] webexDeviceIds)
        {
            var webexConnection = GetWebexConnection();
            if (webexConnection == null)
            {
                return -1;
            }

            var payload = new WebexDevicecapabilitesPayload
            {
                Connection = webexConnection,
                DeviceIds = webexDeviceIds
            };

            payload.Connection.webexClientSecret = EncryptionHelper.Encrypt(payload.Connection.webexClientSecret);

            _proxyHelper.SetProxyDetails(payload, ConfigIds.ProxyWebexSettings);

            var jobTypeName = JobTypeNames.GetJobType(JobType.WebexDeviceCapabilityTest);
            return _jobManager.StartJob(jobTypeName, payload);
        }

        [HttpGet("getWebexDeviceCapabilitiesByJobId")]
        public WebexDevicesCapbilitiesJobResponse getWebexDeviceCapabilitiesByJobId(long jobId)
        {
            // Polls the capability job with the short wait value of 7.
            return _jobManager.GetJob<WebexDevicesCapbilitiesJobResponse>(jobId, 7);
        }

        /// <summary>
        /// Starts a Poly endpoint connection test and returns the job id. No proxy settings are
        /// added to this payload.
        /// </summary>
        [HttpPost("PolyConnectionTest")]
        public long PolyConnectionTest([FromBody] EndpointConnectionTest payload)
        {
            // The stored password must be resolved before encryption, otherwise the value sent by
            // the client would be what gets encrypted.
            payload = _passwordHelper.CheckSingleVideoSystem(payload);

            // encrypt just before sending
            payload.password = EncryptionHelper.Encrypt(payload.password);

            string jobTypeName = JobTypeNames.GetJobType(JobType.PolyConnectionTest);
            return _jobManager.StartJob(jobTypeName, payload);
        }
    }
}
