/*
 * ASP.NET Core API controller that turns HTTP requests into jobs on the injected job manager and
 * returns either a job id or a job result. The "Start…" and "fresh" endpoints return the id from
 * StartJob, and the matching "…ById" GET endpoints look a job up by that id. The payload-based
 * "Get…" endpoints call GetJob with the payload, a timeframe and a timeout instead. Connection
 * endpoints follow a fixed order: set proxy details, replace the connection with the result of the
 * secret/password check, then add Graph endpoints to that same connection. Apart from the injected
 * services, no state is shared between requests.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.ConfigTool.Code;
using DorviLia.ConfigTool.Models;
using DorviLia.DalroTra.Models;

namespace DorviLia.ConfigTool.Controllers;

/// <summary>
/// Every endpoint below requires the token authentication scheme, and all routes start with
/// api/Job.
/// </summary>
[Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
[Route("api/[controller]")]
[ApiController]
public class JobController(
    DorviLia.Appliance.Core.Library.JobSystem.IJobManager jobManager,
    IDbHandler dbHandler,
    IProxyDetailsHelper proxyDetailsHelper,
    PasswordAndSecretsHelper passwordHelper) : ControllerBase
{
    private readonly DorviLia.Appliance.Core.Library.JobSystem.IJobManager _jobManager = jobManager;
    private readonly IDbHandler _dbHandler = dbHandler;
    private readonly IProxyDetailsHelper _proxyDetailsHelper = proxyDetailsHelper;
    private readonly PasswordAndSecretsHelper _passwordHelper = passwordHelper;

    [HttpPost("getfreshavailableroomsfromjoin")]
    public long GetFreshAvailableRoomsFromJoin([FromBody]ConnectionTypeConfig cs)
    {
        _proxyDetailsHelper.SetProxyDetails(cs, ConfigIds.General_Config_Request);
        // The checked connection replaces the one on the payload, so the Graph step on the next
        // line and the job both see the checked connection and not the posted one.
        cs.Connection = _passwordHelper.CheckSingleConnectionSecretOrPassword(cs.Connection)!;
        ProvideAdvancedGraphApiUrlAndAuthUrlIfNeeded(cs.Connection); 
        // The caller polls getavailableroomsbyjobid with this id to read the result.
        return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.GetRooms), cs);
    }

    /// <summary>
    /// Only acts for MicrosoftGraphExchangeApi connections. It reads the AcAdvClusters config,
    /// which is JSON for a list of IdAndName entries. It finds the API and auth entries by Id,
    /// ignoring case, and writes their Name values onto the connection in place.
    /// </summary>
    internal void ProvideAdvancedGraphApiUrlAndAuthUrlIfNeeded(CalendarConnectionTypeViewModel cs)
    {
        if (cs.ConnectionType != ConnectionType.MicrosoftGraphExchangeApi) return;

        // Blocks on the async config read, because this method is synchronous and is called from
        // synchronous actions.
        var dbAcAdvClustersModel = _dbHandler.GetConfig(ConfigIds.AcAdvClusters).GetAwaiter().GetResult();

        if (dbAcAdvClustersModel.HasValue) { 
            var clusters = JsonConvert.DeserializeObject<List<IdAndName>>(dbAcAdvClustersModel.Value);

            var graphApiEndpoint = clusters?.FirstOrDefault(x => x.Id.EqualsIgnoreCase(AdvancedConfigNameHelper.Join.GraphApiEndpoint));
            var graphAuthEndpoint = clusters?.FirstOrDefault(x => x.Id.EqualsIgnoreCase(AdvancedConfigNameHelper.Join.GraphAuthEndpoint));

            // Both entries must exist. If only one is configured, neither URL is set and the
            // connection keeps whatever values it already had.
            if (graphAuthEndpoint != null && graphApiEndpoint != null) {
                cs.GraphAdvancedApiUrl = graphApiEndpoint?.Name;
                cs.GraphAdvancedAuthUrl = graphAuthEndpoint?.Name;
            }
        }
    }

    [HttpGet("getavailableroomsbyjobid")]
    public JoinAvailableRoomsResponse? GetAvailableRoomsByJobId(long jobId)
    {
        // The same second argument, 7, is passed to every id-based lookup in this controller.
        return _jobManager.GetJob<JoinAvailableRoomsResponse>(jobId, 7);
    }

    [HttpPost("getavailableroomsfromjoin")]
    public JoinAvailableRoomsResponse? GetAvailableRoomsFromJoin([FromBody]ConnectionTypeConfig cs)
    {
        _proxyDetailsHelper.SetProxyDetails(cs, ConfigIds.General_Config_Request);
        cs.Connection = _passwordHelper.CheckSingleConnectionSecretOrPassword(cs.Connection)!;

        ProvideAdvancedGraphApiUrlAndAuthUrlIfNeeded(cs.Connection);

        // 3600 seconds is one hour, passed to GetJob as timeframeSeconds together with a 7-second
        // timeoutPeriodSeconds.
        int timeframeInSeconds = 3600;

        return _jobManager.GetJob<JoinAvailableRoomsResponse, ConnectionTypeConfig>(
            jobType: JobTypeNames.GetJobType(JobType.GetRooms),
            payloadObject: cs,
            timeframeSeconds: timeframeInSeconds, 
            timeoutPeriodSeconds: 7);
    }

    [HttpPost("getavailablecalendargroups")]
    public GetCalendarGroupsResponse GetAvailableCalendarGroups([FromBody]GetCalendarGroupsPayload cs)
    {
        _proxyDetailsHelper.SetProxyDetails(cs, ConfigIds.General_Config_Request);
        cs.Connection = _passwordHelper.CheckSingleConnectionSecretOrPassword(cs.Connection)!;
        ProvideAdvancedGraphApiUrlAndAuthUrlIfNeeded(cs.Connection);

        int timeframeInSeconds = 3600;

        var groupsResponse = _jobManager.GetJob<GetCalendarGroupsResponse, GetCalendarGroupsPayload>(
            jobType: JobTypeNames.GetJobType(JobType.GetCalendarGroups), 
            payloadObject: cs, 
            timeframeSeconds: timeframeInSeconds, 
            timeoutPeriodSeconds: 7);

        return groupsResponse;
    }

    [HttpPost("getfreshavailablecalendargroups")]
    public long GetFreshAvailableCalendarGroups([FromBody]GetCalendarGroupsPayload cs)
    {        
        _proxyDetailsHelper.SetProxyDetails(cs, ConfigIds.General_Config_Request);
        cs.Connection = _passwordHelper.CheckSingleConnectionSecretOrPassword(cs.Connection)!;
        ProvideAdvancedGraphApiUrlAndAuthUrlIfNeeded(cs.Connection);

        return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.GetCalendarGroups), cs);
    }

    [HttpGet("getavailablecalendargroupsbyjobid")]
    public GetCalendarGroupsResponse? GetAvailableCalendarGroupsByJobId(long jobId)
    {
        var groupsResponse = _jobManager.GetJob<GetCalendarGroupsResponse>(jobId, 7);
        
        return groupsResponse;
    }

    [HttpPut("StartUpdateAppliance")]
    public long UpdateAppliance(
        [FromBody]VersionInfo payload)
    {   
        // The posted VersionInfo is wrapped in the upgrade payload so that proxy details can be
        // attached to it. This uses the Update proxy config, not the General one used by the
        // connection endpoints.
        var p = new ContainerUpradePartOnePayload() { VersionInfo = payload };

        _proxyDetailsHelper.SetProxyDetails(p, ConfigIds.Update_Config_Request);

        return _jobManager.StartJob( 
            jobType: JobTypeNames.GetJobType(JobType.UpgradeSuiteContainer),
            payloadObject: p);
    }

    [HttpGet("GetUpdateJobById")]
    public JobResponse? GetUpdateJobById(long jobId)
    {
        return _jobManager.GetJob<JobResponse>(jobId, 7);
    }

    [HttpPut("VerifyCertificate")]
    public long VerifyCertificate(
        [FromBody]VerifyCertificatePayload payload)
    {
        // The job type is a literal string rather than a JobTypeNames lookup, and no proxy details
        // are set for this job.
        return _jobManager.StartJob("verifycertificate", payload);
    }

    [HttpGet("GetVerifyJobById")]
    public JobResponse? GetVerifyJobById(long jobId)
    {
        return _jobManager.GetJob<JobResponse>(jobId, 7);
    }

    [HttpPut("CreateLogBundle")]
    public ActionResult<long> CreateLogBundle(
        [FromBody]List<string> services, string timeLimit = "", string machineId="")
    {
        // Each string may be at most 256 characters and there may be at most 256 services. Null
        // values pass, because the null-conditional comparisons yield false. For example, 257
        // services or a 300-character machineId returns 400.
        if(machineId?.Length > 256 || (timeLimit?.Length > 256) || (services?.Count > 256) || (services?.Any(x => x?.Length > 256) == true))
        {
            return BadRequest("Parameter too long");
        }

        var payload = new LogBundlePayload { timeLimit = timeLimit, services = services };

        // machineId is passed to StartJob as a third argument. When it is omitted, the default
        // empty string is passed.
        return Ok(_jobManager.StartJob(JobTypeNames.GetJobType(JobType.Logbundle), payload, machineId));
    }

    [HttpGet("GetLogBundleJobById")]
    public JobResponse? GetLogBundleJobById(long jobId)
    {
        return _jobManager.GetJob<JobResponse>(jobId, 7);
    }

    [HttpPut("ListServices")]
    public async Task<ActionResult<long>> ListServices(string machineId)
    {
        // This limit is 255 characters, one less than in CreateLogBundle; a null machineId passes.
        if(machineId?.Length > 255)
        {
            return BadRequest("Invalid machineId");
        }

        var payload = new ServicesListJobPayload();
        // Stays false unless config 64 exists and deserializes to a list.
        payload.IncludeLobbyAutoAdmit = false;

        var rooms255 = await _dbHandler.GetConfig(64);

        if (rooms255.HasValue) {
            var rooms = JsonConvert.DeserializeObject<List<DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel>>(rooms255.Value);
            
            if(rooms != null)
            {
                // True when at least one room has LobbyBypass set to true; an empty list gives
                // false.
                payload.IncludeLobbyAutoAdmit = rooms.Any(x => x.LobbyBypass == true);
            }
        }

        var memberRoomsBeingUsed = await _dbHandler.GetConfig(ConfigIds.MemberRoomsBeingUsed_2028);

        // When the MemberRoomsBeingUsed config is absent, IncludeControl keeps the payload's
        // default.
        if (memberRoomsBeingUsed.HasValue) {
            payload.IncludeControl = JsonConvert.DeserializeObject<bool>(memberRoomsBeingUsed.Value);
        }

        return Ok(_jobManager.StartJob(JobTypeNames.GetJobType(JobType.ServiceList), payload, machineId));
    }

    /// <summary>
    /// Builds a comma-separated, sorted, de-duplicated list of the domains in the room addresses
    /// from config 64. It returns an empty string when that config is absent or deserializes to
    /// null.
    /// </summary>
    internal async Task<string> GetRoomDomains() { 
        var domains = string.Empty;
        var rooms255 = await _dbHandler.GetConfig(64);

        if (rooms255.HasValue) {
            var rooms = JsonConvert.DeserializeObject<List<DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel>>(rooms255.Value);
            
            if(rooms != null)
            {
                domains = string.Join(",", rooms.Select(x => x.Address.Split("@").LastOrDefault()).Distinct().OrderBy(x => x));
            }
        }
        return domains;
    }

    [HttpGet("GetListServicesJobById")]
    public JobResponse? GetListServicesJobById(long jobId)
    {
        return _jobManager.GetJob<JobResponse>(jobId, 7);
    }

    [HttpGet("requestlicense")]
    public async Task<ActionResult<JobResponse>> RequestLicense(string apiKey, string application)
    {
        // The single | evaluates both length checks. Either value over 256 characters returns 400.
        if(apiKey?.Length > 256 | application?.Length > 256)
        {
            return BadRequest("Parameter too long");
        }

        int timeframeInSeconds = 60;//one minute

        var domains = await GetRoomDomains();
        // The domains string may be empty when no rooms are configured.
        var payload = new LicenseRequestPayload { ApiKey = apiKey, VersionNumber =ProgramVersion.Version.GetVersion(), Domains = domains };
        _proxyDetailsHelper.SetProxyDetails(payload, ConfigIds.Update_Config_Request);


        // The job type name is built from the application query value. For example, "abc" gives
        // "getabclicense", and a null application gives "getlicense". The timeout here is 21
        // instead of the 7 used elsewhere.
        var response = _jobManager.GetJob<SynergyLicenseResponse, LicenseRequestPayload>("get" + application + "license", payload, timeframeInSeconds, 21);

        return Ok(response);
    }

    [HttpPut("SetDebugMode")]
    public ActionResult<long> SetDebugMode(
        bool enableDebug, string machineId)
    {
        if(machineId?.Length > 255)
        {
            return BadRequest("Invalid machineId");
        }

        // The flag is sent to the job as the string "enabledebug" or "disabledebug", not as a
        // boolean.
        return Ok(_jobManager.StartJob(
            jobType: JobTypeNames.GetJobType(JobType.SetDebugMode),
            payload: enableDebug ? "enabledebug" : "disabledebug", machineId));
    }

    [HttpGet("GetDebugModeJob")]
    public JobResponse? GetDebugModeJob(long jobId)
    {
        // The id is the one returned by SetDebugMode.
        return _jobManager.GetJob<JobResponse>(jobId, 7);
    }
}
