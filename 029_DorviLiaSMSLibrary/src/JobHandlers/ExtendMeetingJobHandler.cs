/*
 * Extends a running VMR-pool meeting by the requested minutes. It first checks that the meeting
 * exists, that it is not too close to its end, and that the extension fits before the next
 * conflicting URI use. The allowed maximum comes from the repository's minutes to the next meeting
 * and to the next conflict, reduced by the end buffer and five more minutes. On success, both the
 * URI reservation and the meeting's extended end time are moved, and the job completes with an
 * ExtendMeetingResponse. Each failed check completes the job in error instead.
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
    public class ExtendMeetingJobHandler : IJobHandler
    {
        private readonly ILogger<ExtendMeetingJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly ApplicationSettings _applicationSettings;
        private readonly ScheduledMeetingRepository _scheduledMeetingRepository;
        private readonly IUriReservationsRepository _uriReservationsRepository;

        public ExtendMeetingJobHandler(
            ILogger<ExtendMeetingJobHandler> logger,
            IJobManager jobManager,
            ApplicationSettings applicationSettings,
            ScheduledMeetingRepository scheduledMeetingRepository,
            IUriReservationsRepository uriReservationsRepository)
        {
            _logger = logger;
            _jobManager = jobManager;
            _applicationSettings = applicationSettings;
            _scheduledMeetingRepository = scheduledMeetingRepository;
            _uriReservationsRepository = uriReservationsRepository;
        }

        public JobType JobType => JobType.ExtendMeeting;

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

                var payload = _jobManager.GetPayload<ExtendMeetingPayload>(job);

                // Zero or negative minutes are rejected before any lookup is made.
                if (payload.Minutes <= 0)
                {
                    _jobManager.CompleteInError(job.JobId, $"Minutes is less or equal to 0!");
                    return Task.CompletedTask;
                }

                var meeting = _scheduledMeetingRepository.Get(payload.MeetingId);

                if (meeting == null)
                {
                    _jobManager.CompleteInError(job.JobId, $"Meeting with id {payload.MeetingId} does not exist!");
                    return Task.CompletedTask;
                }

                // Only VMR-pool meetings can be extended; every other meeting ends here with an
                // error.
                if (!meeting.IsVmrPoolMeeting)
                {
                    _jobManager.CompleteInError(job.JobId, $"This meeting is neither a OneTimeVMR nor a preprovisioned VMR!");
                    return Task.CompletedTask;
                }

                _scheduledMeetingRepository.GetMinutesUntilNextMeeting(meeting, out int? minutesUntilNextMeeting, out int? extensionConflictTime);

                var response = new ExtendMeetingResponse();

                response.MinutesUntilNextMeeting = minutesUntilNextMeeting;
                response.MaxExtensionTime = extensionConflictTime;

                if (response.MaxExtensionTime != null)
                {
                    // Example: a conflict 30 minutes away with EndBuffer 10 gives 30 - 10 - 5 =
                    // 15. A conflict 12 minutes away gives -3, which is clamped to 0.
                    response.MaxExtensionTime = Math.Max(0, response.MaxExtensionTime.Value - _applicationSettings.EndBuffer - 5);
                }
                else
                {
                    // With no conflict, the cap is the minutes until the next meeting, which can
                    // itself be null.
                    response.MaxExtensionTime = response.MinutesUntilNextMeeting;
                }

                // The later of the extended end and the original end is used, so repeat extensions
                // add up: two 15-minute extensions of a meeting ending at 10:00 give 10:30.
                DateTime endtime = meeting.ExtendedEndTime != null && meeting.ExtendedEndTime > meeting.meeting.endtime ? meeting.ExtendedEndTime.Value : meeting.meeting.endtime;

                // Example: with an end of 10:00 and EndBuffer 5, requests are rejected from 10:02
                // on, since 10:02 plus 3 minutes reaches 10:05.
                if (DateTime.UtcNow.AddMinutes(3) >= endtime.AddMinutes(_applicationSettings.EndBuffer))
                {
                    _jobManager.CompleteInError(job.JobId, $"It's too late to extend the meeting!");
                    return Task.CompletedTask;
                }

                // When the cap is null, the lifted comparison is false, so the extension goes
                // ahead with no limit.
                if (response.MaxExtensionTime < payload.Minutes)
                {
                    _jobManager.CompleteInError(job.JobId, $"Cannot extend the meeting, as the an upcoming meeting has a conflicting URI!");
                    return Task.CompletedTask;
                }

                // The reservation keeps the original start and is moved to the new end before the
                // meeting row is written. If the upsert then throws, the reservation change stays
                // and the job completes in error.
                _uriReservationsRepository.UpdateReservation(meeting.Id.ToString(), meeting.URI, meeting.meeting.starttime, endtime.AddMinutes(payload.Minutes));

                meeting.ExtendedEndTime = endtime.AddMinutes(payload.Minutes);
                // The upsert applies only ExtendedEndTime to the stored record.
                _scheduledMeetingRepository.MergeUpsert(meeting, x => x.ExtendedEndTime = meeting.ExtendedEndTime);

                response.Message = $"Successfully extended the meeting by {payload.Minutes} minutes! Original endtime: {meeting.meeting.endtime}, New endtime: {meeting.ExtendedEndTime}";

                _jobManager.Complete(job.JobId, response, "Success");
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Error while processing extendmeeting request: {e.Message}");
                _jobManager.CompleteInError(job.JobId, $"Error while processing extendmeeting request: {e.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
