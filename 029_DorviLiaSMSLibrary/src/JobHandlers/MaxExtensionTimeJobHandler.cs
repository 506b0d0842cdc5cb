/*
 * Answers how far a meeting could be extended, without changing anything. It claims the job, loads
 * the meeting named by the payload's ID, and completes the job with an ExtendMeetingResponse. That
 * response holds the minutes until the next meeting and the maximum extension. The maximum uses
 * the same derivation as the extend-meeting handler.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models.API.Meeting;
using DorviLia.JobSystem;
using DorviLia.SMS.Library.Database.Repositories;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library.JobHandlers
{
    public class MaxExtensionTimeJobHandler : IJobHandler
    {
        private readonly ILogger<MaxExtensionTimeJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly ApplicationSettings _applicationSettings;
        private readonly ScheduledMeetingRepository _scheduledMeetingRepository;

        public MaxExtensionTimeJobHandler(ILogger<MaxExtensionTimeJobHandler> logger, IJobManager jobManager, ApplicationSettings applicationSettings, ScheduledMeetingRepository scheduledMeetingRepository)
        {
            _logger = logger;
            _jobManager = jobManager;
            _applicationSettings = applicationSettings;
            _scheduledMeetingRepository = scheduledMeetingRepository;
        }

        public JobType JobType => JobType.GetMaxExtensionTime;

        public Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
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
                    return Task.CompletedTask;
                }

                _jobManager.UpdateProgress(job.JobId, "Starting");

                // Only MeetingId is read from the extend payload; its Minutes value is ignored
                // here.
                var payload = _jobManager.GetPayload<ExtendMeetingPayload>(job);
                var response = new ExtendMeetingResponse();

                var meeting = _scheduledMeetingRepository.Get(payload.MeetingId);

                // Unlike the extend handler, there is no VMR-pool check, so any existing meeting
                // gets an answer.
                if (meeting == null)
                {
                    _jobManager.CompleteInError(job.JobId, $"Meeting with id {payload.MeetingId} does not exist!");
                    return Task.CompletedTask;
                }

                _scheduledMeetingRepository.GetMinutesUntilNextMeeting(meeting, out int? minutesUntilNextMeeting, out int? extensionConflictTime);

                response.MinutesUntilNextMeeting = minutesUntilNextMeeting;
                response.MaxExtensionTime = extensionConflictTime;

                if (response.MaxExtensionTime != null)
                {
                    // Example: a conflict 20 minutes away with EndBuffer 5 gives 20 - 5 - 5 = 10.
                    // Any conflict 10 or fewer minutes away gives 0.
                    response.MaxExtensionTime = Math.Max(0, response.MaxExtensionTime.Value - _applicationSettings.EndBuffer - 5);
                }
                else
                {
                    // With no conflict, the cap falls back to the minutes until the next meeting;
                    // if that is null too, both fields are null.
                    response.MaxExtensionTime = response.MinutesUntilNextMeeting;
                }

                // The response's Message is left unset on this path.
                _jobManager.Complete(job.JobId, response, "Success");
            }
            catch (System.Exception e)
            {
                _logger.JalviviaWarning(e, $"Error while processing getmaxextensiontime request: {e.Message}");
                _jobManager.CompleteInError(job.JobId, $"Error while processing getmaxextensiontime request: {e.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
