/*
 * Forwards an admin notification job to the notification manager. It claims the job, reads the
 * notification type and message from the payload, sends them through notifyAdmin, and completes
 * the job. A run cancelled before claiming returns without touching the job. Any exception,
 * including one from notifyAdmin, completes the job in error with the exception's message.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.JobSystem;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library.JobHandlers
{
    public class SendNotificationJobHandler : IJobHandler
    {
        private readonly ILogger<SendNotificationJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly NotificationManager _notificationManager;

        public SendNotificationJobHandler(ILogger<SendNotificationJobHandler> logger, IJobManager jobManager, NotificationManager notificationManager)
        {
            _logger = logger;
            _jobManager = jobManager;
            _notificationManager = notificationManager;
        }

        public JobType JobType => JobType.SendNotification;

        public Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            try
            {
                // When the job cannot be claimed, the run returns without marking it complete or
                // in error.
                if (_jobManager.TakeJob(job.JobId))
                {
                    _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
                }
                else
                {
                    _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                    return Task.CompletedTask;
                }

                // Progress is reported once, before the payload is read.
                _jobManager.UpdateProgress(job.JobId, "Starting");

                var payload = _jobManager.GetPayload<DorviLia.Appliance.Core.Library.Models.JobSystem.SendNotificationPayload>(job);
                // The job is marked complete only after notifyAdmin returns without throwing.
                _notificationManager.notifyAdmin(payload.NotificationType, payload.Message);

                _jobManager.Complete(job.JobId, "Success");
            }
            catch (System.Exception e)
            {
                _logger.JalviviaWarning(e, $"Error while processing sendnotification request: {e.Message}");
                _jobManager.CompleteInError(job.JobId, $"Error while processing sendnotification request: {e.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
