/*
 * Marks calendars for a full resync. It claims the job, then either flags all endpoints or flags
 * each calendar named in the payload through the endpoint repository, and completes the job. No
 * sync runs in this method; the job completes once the flags are set.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.JobSystem;
using DorviLia.SMS.Library.Database.Repositories;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library.JobHandlers
{
    public class TriggerCalendarResyncJobHandler : IJobHandler
    {
        private readonly ILogger<TriggerCalendarResyncJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly EndpointRepository _endpointRepository;

        public TriggerCalendarResyncJobHandler(ILogger<TriggerCalendarResyncJobHandler> logger, IJobManager jobManager, EndpointRepository endpointRepository)
        {
            _logger = logger;
            _jobManager = jobManager;
            _endpointRepository = endpointRepository;
        }

        public JobType JobType => JobType.TriggerCalendarResync;

        public Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            try
            {
                // A job that cannot be claimed is left as it is, and this run returns without
                // flagging anything.
                if (_jobManager.TakeJob(job.JobId))
                {
                    _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
                }
                else
                {
                    _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                    return Task.CompletedTask;
                }

                var payload = _jobManager.GetPayload<DorviLia.Appliance.Core.Library.Models.JobSystem.TriggerCalendarResyncPayload>(job);

                // When ResyncAllCalendars is true, the calendar list is not read at all.
                if (payload.ResyncAllCalendars)
                {
                    _endpointRepository.FlagAllForFullSync();
                }
                else
                {
                    // A null CalendarsToResync throws here and the job completes in error.
                    // Calendars flagged before an exception stay flagged. An empty list completes
                    // the job with nothing flagged.
                    foreach(string calendar in payload.CalendarsToResync)
                    {
                        _endpointRepository.FlagForFullSync(calendar);
                    }
                }

                _jobManager.Complete(job.JobId, "Flagged for resync");
            }
            catch (System.Exception e)
            {
                _logger.JalviviaWarning(e, $"Error while processing triggercalendarresync request: {e.Message}");
                _jobManager.CompleteInError(job.JobId, $"Error while processing triggercalendarresync request: {e.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
