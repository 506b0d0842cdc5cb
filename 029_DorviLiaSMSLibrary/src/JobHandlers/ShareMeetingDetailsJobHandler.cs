/*
 * Sends a scheduled meeting's details to the participants named in the job payload and can also
 * notify the organizer. It then records each recipient who was not on the meeting's original
 * invitee list. The meeting is found by comparing each stored meeting's ID string with the
 * payload's MeetingId. The recorded post-initial invitees are either saved as a new set or merged
 * into the meeting's existing set. The job completes with a message counting the addresses, or in
 * error when the meeting is missing or any step throws.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models;
using DorviLia.Core.Library.Models.API.Meeting;
using DorviLia.JobSystem;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library.JobHandlers
{
    public class ShareMeetingDetailsJobHandler : IJobHandler
    {
        private readonly ILogger<ShareMeetingDetailsJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly ScheduledMeetingRepository _scheduledMeetingRepository;
        private readonly APIEmailWrapper _apiEmailWrapper;
        private readonly PostInitialInviteesRepository _postInitialInviteesRepository;
        private readonly ApplicationSettings _applicationSettings;

        public ShareMeetingDetailsJobHandler(ILogger<ShareMeetingDetailsJobHandler> logger, IJobManager jobManager, ScheduledMeetingRepository scheduledMeetingRepository, APIEmailWrapper apiEmailWrapper, PostInitialInviteesRepository postInitialInviteesRepository, ApplicationSettings appSettings)
        {
            _logger = logger;
            _jobManager = jobManager;
            _scheduledMeetingRepository = scheduledMeetingRepository;
            _apiEmailWrapper = apiEmailWrapper;
            _postInitialInviteesRepository = postInitialInviteesRepository;
            _applicationSettings = appSettings;
        }

        public JobType JobType => JobType.ShareMeetingDetails;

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

                ShareMeetingDetailsPayload payload = _jobManager.GetPayload<ShareMeetingDetailsPayload>(job);

                // GetAll loads every stored meeting, and the match uses exact string equality, so
                // the payload's MeetingId must match the ID's ToString form exactly.
                var scheduledMeeting = _scheduledMeetingRepository.GetAll().Find(m => m.Id.ToString() == payload.MeetingId);

                if (scheduledMeeting == null)
                {
                    _jobManager.CompleteInError(job.JobId, $"Meeting with id {payload.MeetingId} does not exist!");
                    return Task.CompletedTask;
                }

                // Emails go out before the invitee records are written, so if saving throws, the
                // invitations have still been sent.
                _apiEmailWrapper.SendOrResendInvitationToParticipants(scheduledMeeting, payload.InvitedParticipants);

                // Whether the organizer is notified depends only on this application setting.
                if (_applicationSettings.SendNotificationsNotifyOrganizerAboutInvitationsSharedFromSynergyCONTROL)
                {
                    _apiEmailWrapper.SendMessageToNotifyMeetingOrganizer(scheduledMeeting, payload.InvitedParticipants);
                }

                List<PostInitialInvitee> postInitialInvitees = [];

                foreach (var inv in payload.InvitedParticipants)
                {
                    // Participants already in the meeting's invitee list are skipped, and the rest
                    // are recorded with no inviting user. A duplicate address in the payload
                    // produces an entry for each occurrence.
                    if (scheduledMeeting.meeting.Invitees.Find(i => i.Equals(inv)) == null)
                    {
                        PostInitialInvitee invitee = new();
                        invitee.PostInitInvInvitedBy = null;
                        invitee.Email = inv;
                        postInitialInvitees.Add(invitee);
                    }
                }

                // Nothing is stored when every participant was an original invitee.
                if (postInitialInvitees.Any())
                {
                    // This lookup uses payload.MeetingId, while Save and Update use the meeting's
                    // ID string; the Find above makes the two equal.
                    var invitees = _postInitialInviteesRepository.GetForMeeting(payload.MeetingId);
                    string meetingID = scheduledMeeting.Id.ToString();
                    // A null result means no record exists yet for this meeting, so a new one is
                    // saved. Otherwise the new entries are passed to Update together with the
                    // existing ones.
                    if (invitees == null)
                    {
                        _postInitialInviteesRepository.Save(meetingID, postInitialInvitees, payload.OrganizerUsername);
                    }
                    else
                    {
                        _postInitialInviteesRepository.Update(meetingID, postInitialInvitees, invitees.invitees, payload.OrganizerUsername);
                    }
                }

                var response = new ShareMeetingDetailsResponse();
                // The count includes every payload address, including original invitees and
                // duplicates.
                response.Message = $"Sent meeting details to {payload.InvitedParticipants.Count} email addresses";

                _jobManager.Complete(job.JobId, response, "Success");
            }
            catch (System.Exception e)
            {
                _logger.JalviviaWarning(e, $"Error while processing sharemeetingdetails request: {e.Message}");
                _jobManager.CompleteInError(job.JobId, $"Error while processing sharemeetingdetails request: {e.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
