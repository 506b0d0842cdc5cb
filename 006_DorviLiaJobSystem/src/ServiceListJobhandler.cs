/*
 * Handles SERVICE_LIST jobs. It reads the job payload and turns its two include flags into a list
 * of service groups to leave out. It then completes the job with the JSON service list built by
 * SynergyContainerServiceList. The job is not claimed with TakeJob before the work starts. An
 * empty or null list, or any exception, ends the job in error.
 */
using DorviLia.Appliance.Core.Library.Attributes;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

[PendingRemoval("Can be removed whenever ConfigV1 is removed")]
public class ServiceListJobhandler: IJobHandler
{ 
    private readonly IJobManager _jobManager;
    private readonly ILogger<ServiceListJobhandler> _logger;

    public ServiceListJobhandler(IJobManager jobManager, ILogger<ServiceListJobhandler> logger)
    {
        _jobManager = jobManager;
        _logger = logger;
    } 
    public JobType JobType => JobType.SERVICE_LIST;
    public Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        
        try
        {
            var payload = _jobManager.GetPayload<ServicesListJobPayload>(job);

            // A flag set to false excludes its group. With both flags false, both groups are
            // dropped and 15 of the 17 listed services remain. With both flags true, all 17 are
            // returned.
            List<ServiceGroups> exclude = [];
            if (!payload.IncludeLobbyAutoAdmit)
            {
                exclude.Add(ServiceGroups.LOBBYAUTOADMIT);
            }
            if (!payload.IncludeControl)
            {
                exclude.Add(ServiceGroups.CONTROL);
            }

            var serviceList = SynergyContainerServiceList.SynergyServiceListAsJson(exclude);
            if (!string.IsNullOrEmpty(serviceList))
            {
                _jobManager.Complete(job.JobId, serviceList, "Finished Creating service list");
            }
            else
            {
                _jobManager.CompleteInError(job.JobId, "Failed to create a valid service list");
            }            
        }
        catch (Exception e)
        {
            // The log gets the full exception text with its stack trace, while the job result only
            // gets e.Message.
            _logger.JalviviaError($"Failed to create a valid service list. {e}");
            _jobManager.CompleteInError(job.JobId, "Failed to create a valid service list. " + e.Message);
        }
        return Task.CompletedTask;
    }
}
