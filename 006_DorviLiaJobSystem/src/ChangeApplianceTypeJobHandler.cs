/*
 * Handles a job that switches the appliance type. It claims the job, deserializes the payload JSON
 * into an ApplianceTypeEnum and writes that value through AppliancetypeFilehandler. It then
 * completes the job with a null result and a message naming the type. If the job cannot be
 * claimed, it logs at information level and returns without completing.
 */
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using DorviLia.Appliance.Core.Library.Attributes;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;

using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

[PendingRemoval("Can be removed whenever ConfigV1 is removed")]
public class ChangeApplianceTypeJobHandler : IJobHandler
{
    private readonly ILogger<ChangeApplianceTypeJobHandler> _logger;
    private readonly IJobManager _jobManager;
    private readonly AppliancetypeFilehandler _appliancetypeHandler;

    public JobType JobType => JobType.ChangeApplianceType;

    public ChangeApplianceTypeJobHandler(IJobManager jobManager, AppliancetypeFilehandler appliancetypeHandler, ILogger<ChangeApplianceTypeJobHandler> logger)
    {
        _jobManager = jobManager;
        _appliancetypeHandler = appliancetypeHandler;
        _logger = logger;
    }

    public Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.CompletedTask;

        var hasTakenJob = _jobManager.TakeJob(job.JobId);

        if (hasTakenJob)
        {
            // Newtonsoft reads an enum from either its name as a JSON string or its number, so the
            // payload must be one of those.
            var newApplianceType = JsonConvert.DeserializeObject<ApplianceTypeEnum>(job.PayLoad);
            _appliancetypeHandler.Write(newApplianceType);
            // The result is null; the message is the only feedback the caller gets, and it names
            // the type that was written.
            _jobManager.Complete<string>(job.JobId, null, $"Sent request for appliance type '{newApplianceType}' to donmordgud service.");

        }
        else
        {
            _logger.JalviviaInformation($"Was unable to take jobid with id '{job.JobId}' (type:'{job.JobType}', machineid:'{job.MachineId}'.");
        }
        return Task.CompletedTask;
    }
}
