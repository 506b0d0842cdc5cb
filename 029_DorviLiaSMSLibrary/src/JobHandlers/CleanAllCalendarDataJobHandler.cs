/*
 * Handles calendar-clean jobs. It claims the job, marks the calendar sync status as pending a full
 * clean, asks for a restart, and then completes the job. The clean itself is not done here: the
 * job is reported complete once the flag is set and the restart is requested. Any exception ends
 * the job in error with the exception's message.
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
    public class CleanAllCalendarDataJobHandler : IJobHandler
    {
        private readonly ILogger<CleanAllCalendarDataJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly RequestRestartService _requestRestartService;
        private readonly CalendarSyncStatusRepository _calendarSyncStatusRepository;

        public CleanAllCalendarDataJobHandler(ILogger<CleanAllCalendarDataJobHandler> logger, IJobManager jobManager, RequestRestartService requestRestartService, CalendarSyncStatusRepository calendarSyncStatusRepository)
        {
            _logger = logger;
            _jobManager = jobManager;
            _requestRestartService = requestRestartService;
            _calendarSyncStatusRepository = calendarSyncStatusRepository;
        }

        public JobType JobType => JobType.CalendarClean;

        public Task Run(Job job, CancellationToken cancellationToken)
        {
            // A cancelled run returns before claiming, so the job is left unclaimed and its state
            // unchanged.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            try
            {
                // When TakeJob returns false, this run leaves the job alone and does not mark it
                // complete or in error.
                if (_jobManager.TakeJob(job.JobId))
                {
                    _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
                }
                else
                {
                    _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                    return Task.CompletedTask;
                }

                _jobManager.UpdateProgress(job.JobId, "Starting");

                // Wenn der Service läuft, kommt man an die DB nicht ran, also muss die DB bei uns an den Sync übergeben werden
                _calendarSyncStatusRepository.SetPendingFullClean();
                // The flag is written before the restart is requested. If writing it throws, no
                // restart is requested and the job completes in error.
                _requestRestartService.RequestRestart();

                _jobManager.Complete(job.JobId, "Flagged for database cleaning and resync");
            }
            catch (System.Exception e)
            {
                _logger.JalviviaWarning(e, $"Error while processing calendarclean request: {e.Message}");
                _jobManager.CompleteInError(job.JobId, $"Error while processing calendarclean request: {e.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
