/*
 * Exposes HTTP endpoints that start appliance jobs through the job manager and return job ids,
 * plus one that reads a job's response by id. A caller starts a roles job with POST, then polls
 * GET with the returned id. Changing appliance types starts one job per entry and then stores the
 * current UTC time in a config entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.DB;
using DorviLia.ConfigTool.Models;

namespace DorviLia.ConfigTool.Controllers;

[Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
[Route("api/[controller]")]
[ApiController]
public class ApplianceController : ControllerBase
{
    private readonly IJobManager _jobManager;
    private readonly IDbHandler _dbHandler;
    public ApplianceController(IJobManager jobManager, IDbHandler dbHandler)
    {
        _jobManager = jobManager;
        _dbHandler = dbHandler;
    }

    [HttpPost]
    public long StartGetRolesJob()
    {
        return _jobManager.StartJob(JobTypeNames.GetJobType(JobType.GetApplicaneRoles), "");
    }

    [HttpGet]
    public JobResponse GetRolesJobById(long jobId)
    {
        return _jobManager.GetJob<JobResponse>(jobId, 7);
    }

    [HttpPost("change")]
    public List<long> StartChangeApplianceTypesJob(List<ApplianceType> applianceTypes)
    {
        List<long> results = new List<long>();
        foreach (var type in applianceTypes)
        {
            // Starts one job per entry, so returned ids match the input order; an empty list
            // starts no jobs.
            results.Add(_jobManager.StartJob(JobTypeNames.GetJobType(JobType.ChangeApplianceType), type.Type.ToString(), type.Id));
        }

        // Runs after every job has been started, and runs even when the list was empty.
        SaveTimeStamp();

        return results;
    }

    private void SaveTimeStamp()
    {
        int applChangeTimeStampId = 892;
        // The time is stored as a JSON-serialized string, not as a raw value.
        _dbHandler.UpdateConfigById(applChangeTimeStampId, Newtonsoft.Json.JsonConvert.SerializeObject(DateTime.UtcNow));
    }

}
