/*
 * Handles UPGRADE_SUITE_CONTAINER_PART_TWO jobs by comparing the payload's version with the
 * running patch version. Jobs added more than 30 minutes ago are failed. Jobs are left alone while
 * the running version is still below the payload version, and jobs whose version is below the
 * running one are failed. Only when the two versions are equal does it claim the job. It then
 * writes the static HTML progress and finished files and completes the job with their URL path.
 */
namespace DorviLia.JobSystem
{
    using Microsoft.Extensions.Logging;
    using DorviLia.Appliance.Core.Library.Attributes;
    using DorviLia.Appliance.Core.Library.Deployer.Configbot;
    using DorviLia.Appliance.Core.Library.JobSystem;
    using DorviLia.Appliance.Core.Library.StaticHtmlForUpgrades;
    using DorviLia.Config.Library.Models;
    using DorviLia.Core.Library.Log.ModernLog;

    [PendingRemoval("Can be removed whenever ConfigV1 is removed")]

    public class UpgradeSuiteContainerJobHandlerPart2 : IJobHandler
    {
        private readonly IJobManager _jobManager;
        private readonly ILogger<UpgradeSuiteContainerJobHandlerPart2> _logger;

        public JobType JobType => JobType.UPGRADE_SUITE_CONTAINER_PART_TWO;
        private readonly string _extractionDirectory = Path.Combine("/", "var", "db", "synergy_upgrade_packages");
        
        public UpgradeSuiteContainerJobHandlerPart2(IJobManager jobManager, ILogger<UpgradeSuiteContainerJobHandlerPart2> logger)
        {
            _jobManager = jobManager;
            _logger = logger;
        }
        public Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }
            var payload = _jobManager.GetPayload<ContainerUpgradePartTwoPayload>(job);
            // new System.Version throws on a string that is not a version, and this method has no
            // catch, so such an exception goes to the caller. Missing parts compare as lower, so
            // 2.3 counts as below 2.3.0.
            var payloadVersion = new System.Version(payload.VersionInfo.Version);
            var currentVersion = new System.Version(VersionFile.CurrentPatchVersion.FullVersionString);

            // The age check runs first, so a stale job fails even when its version is higher.
            // job.Added is compared against DateTime.UtcNow, so it must be a UTC time.
            if (DateIsTooOld(job.Added, 30))
            {
                EndInFailure(job.JobId, "Job is more than 30 minutes old");

                return Task.CompletedTask;
            }

            // For example, payload 2.4.0 against current 2.3.0 returns here. The job is neither
            // claimed nor completed, so it stays in its current state.
            if (PayloadVersionIsHigher(payloadVersion, currentVersion))
            {
                return Task.CompletedTask;
            }

            if (PayloadVersionIsLower(payloadVersion, currentVersion))
            {
                EndInFailure(job.JobId, "Version in payload is less than the current version");          
                
                return Task.CompletedTask;
            }

            // Reached only when the two versions are equal, for example 2.3.0 and 2.3.0.
            if (_jobManager.TakeJob(job.JobId))
            {
                _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
            }
            else
            {
                _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                return Task.CompletedTask;
            }

            // The finished files are written before Complete, so the URL path stored in the result
            // is set only after they exist.
            StaticHtmlHelper.PreparePathAndFiles();
            StaticHtmlHelper.WriteProgressMsg("Upgrade to version " + payload.VersionInfo.Version + " completed successfully");
            StaticHtmlHelper.WriteFinishedFile(StaticHtmlHelper.UpgradeFinishedStatusEnum.COMPLETED);

            _jobManager.Complete(job.JobId, StaticHtmlHelper.UrlPathStatichtmlfile);

            return Task.CompletedTask;
        }

        internal bool PayloadVersionIsHigher(System.Version payloadVersion, System.Version currentVersion)
        {
            return payloadVersion > currentVersion;
        }

        internal bool PayloadVersionIsLower(System.Version payloadVersion, System.Version currentVersion)
        {
            return payloadVersion < currentVersion;
        }

        internal bool DateIsTooOld(DateTime dateToCheck, int minutes)
        {
            // The comparison is strictly greater. A job added exactly 30 minutes ago passes, and
            // one added 30.5 minutes ago is too old.
            return (DateTime.UtcNow - dateToCheck).TotalMinutes > minutes;
        }

        /// <summary>
        /// Logs the message as a warning and records it as the job's error without claiming the job
        /// first.
        /// </summary>
        private void EndInFailure(long jobId, string message)
        {
            _logger.JalviviaWarning(message);
            _jobManager.CompleteInError(jobId, message);
        }
    }
}
