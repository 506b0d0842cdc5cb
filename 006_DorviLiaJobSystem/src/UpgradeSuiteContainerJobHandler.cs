/*
 * Handles UPGRADE_SUITE_CONTAINER jobs. It claims the job and hands the payload's version
 * information and optional proxy to IUpgradeSuiteContainerService. The job is completed from a
 * callback that the service invokes with a URL, not when the awaited call returns. Any exception
 * from claiming, reading the payload or the upgrade itself ends the job in error, and the message
 * is logged as a warning.
 */
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Services;
using System;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem
{
    public class UpgradeSuiteContainerJobHandler : IJobHandler
    {
        private readonly IJobManager _jobManager;
        private readonly IUpgradeSuiteContainerService _upgradeService;
        private readonly ILogger<UpgradeSuiteContainerJobHandler> _logger;


        public JobType JobType => JobType.UPGRADE_SUITE_CONTAINER;


        public UpgradeSuiteContainerJobHandler(IJobManager jobManager, IUpgradeSuiteContainerService upgradeService, ILogger<UpgradeSuiteContainerJobHandler> logger)
        {
            _jobManager = jobManager;
            _upgradeService = upgradeService;
            _logger = logger;
        }


        public async Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            
            try
            {                
                if (_jobManager.TakeJob(job.JobId))
                {
                    _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
                }
                else
                {
                    _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                    return;
                }


                var payload = _jobManager.GetPayload<ContainerUpradePartOnePayload>(job);
                var proxy = payload.ProxyServerDetails?.ToWebProxy();


                // Completion depends on the callback: if StartUpgradeAsync returns without calling
                // it, this handler leaves the job taken but not completed. The cancellation token
                // is passed on to the service.
                await _upgradeService.StartUpgradeAsync(payload.VersionInfo, proxy, cancellationToken,
                    (url) =>
                    {
                        _jobManager.Complete(job.JobId, url);
                    });
            }
            catch (Exception e)
            {
                // The catch takes every Exception, so an exception raised by cancellation is also
                // recorded as a job error.
                var msg = "Error while processing upgradesuitecontainer request: " + e.Message;
                _logger.JalviviaWarning(msg);
                _jobManager.CompleteInError(job.JobId, msg);
            }
        }
    }
}
