/*
 * Handles SOFTWARE_UPDATES jobs by asking the Gatsby licensing client for upgrade information and
 * storing it as the job result. The job is claimed with TakeJob first. The payload then supplies
 * the API key, domains, product type, version number and an optional proxy for the license
 * request. A null response, a null UpgradeInfo or an exception from the request ends the job in
 * error. Otherwise the UpgradeInfo object becomes the job's result.
 */
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Gatsby;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Attributes;

namespace DorviLia.JobSystem;

[PendingRemoval("Can be removed whenever ConfigV1 is removed")]
public class SoftwareUpdatesJobHandler : IJobHandler
{
    private readonly IJobManager jobManager;

    private readonly ILogger<SoftwareUpdatesJobHandler> _logger;

    public SoftwareUpdatesJobHandler(IJobManager jobManager, ILogger<SoftwareUpdatesJobHandler> logger)
    {
        this.jobManager = jobManager;
        _logger = logger;
    } 
    public JobType JobType => JobType.SOFTWARE_UPDATES;
    public Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        
        // When TakeJob returns false the job could not be claimed, so this run stops without
        // changing the job's state.
        if (jobManager.TakeJob(job.JobId))
        {
            Console.WriteLine($"Taken job ID: {job.JobId}");
        }
        else
        {
            Console.WriteLine($"Can't take job ID: {job.JobId}");
            return Task.CompletedTask;
        }
        
        var payload = jobManager.GetPayload<SoftwareUpdatesPayload>(job);
        // This is null when the payload has no proxy details, and the license request is then
        // passed a null proxy.
        var proxy = payload.ProxyServerDetails?.ToWebProxy();

        var synergyGatsbyClient =
            GatsbyHelpers.CreateGatsbyClient(_logger, payload.license.ApiKey);

        try
        {
            var headers = new Dictionary<string, string>
            {
                {"linux-distro", "container"}
            };
            // The null-conditional operator gives null both when the license call returns null and
            // when its UpgradeInfo is null. Both cases take the error path below.
            var info = synergyGatsbyClient.RequestLicenseV3(1, payload.Domains, payload.productTypeID, payload.versionNumber, headers, true, proxy)?.UpgradeInfo;

            if (info == null)
            {
                jobManager.CompleteInError(job.JobId, "Failed to get software update information, API Key is not valid");
                return Task.CompletedTask;
            }
            jobManager.Complete(job.JobId, info, "Finished");
            return Task.CompletedTask;


        }
        catch
        {
            // The exception itself is discarded, so every failure in the request gets this same
            // fixed message.
            jobManager.CompleteInError(job.JobId, "Failed to get software update information.");
            return Task.CompletedTask;

        }
    }
}
