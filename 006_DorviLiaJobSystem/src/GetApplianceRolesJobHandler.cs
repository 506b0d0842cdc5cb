/*
 * Reads all appliance records from the repository, serializes them to JSON and stores that string
 * as the job result. Any failure is logged, and the job is completed in error with the exception
 * text.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

public class GetApplianceRolesJobHandler : IJobHandler
{
    private readonly IJobManager _jobManager;
    private readonly ILogger<GetApplianceRolesJobHandler> _logger;
    private readonly AppliancesRepository _appliancesRepository;

    public GetApplianceRolesJobHandler(IJobManager jobManager, AppliancesRepository appliancesRepository, ILogger<GetApplianceRolesJobHandler> logger)
    {
        _jobManager = jobManager;
        _appliancesRepository = appliancesRepository;
        _logger = logger;
    }

    public JobType JobType => JobType.GetApplianceRoles;

    /// <summary>
    /// Does its work synchronously and returns a completed task; a cancelled token returns before
    /// any progress or result is written.
    /// </summary>
    public Task Run(Job job, CancellationToken cancellationToken)
    {   
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        try
        {
            _jobManager.UpdateProgress(job.JobId, "Getting appliance roles from DB");

            string result = JsonConvert.SerializeObject(_appliancesRepository.Fetch_ALL(true, true));
            _jobManager.Complete(job.JobId, result, "Finished getting appliance roles");
        }
        catch (Exception ex)
        {
            // The exception text follows the message directly with no separator, both in the log
            // and in the job's error.
            _logger.JalviviaError($"Failed to get appliances roles{ex}");
            _jobManager.CompleteInError(job.JobId, $"Failed to get appliances roles{ex}");
        }
        return Task.CompletedTask;
    }
}
