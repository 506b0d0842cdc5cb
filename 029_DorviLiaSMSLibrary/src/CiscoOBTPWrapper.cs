using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System;
using System.Linq;
using System.Threading;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Pushes the One-Button-To-Push bookings of one room to one of its video systems and marks the
    /// room's dial info for that system as pushed.
    /// </summary>
    public class CiscoOBTPWrapper
    {
        private readonly ILogger<CiscoOBTPWrapper> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly IOBTPManagerFactory _obtpManagerFactory;
        private readonly ScheduledMeetingRepository _scheduledMeetingRepository;
        private readonly EndpointRepository _endpointRepository;
        private readonly IObtpPolicy _obtpPolicy;

        public CiscoOBTPWrapper(ILogger<CiscoOBTPWrapper> logger, ApplicationSettings appSettings, IOBTPManagerFactory obtpManagerFactory, ScheduledMeetingRepository scheduledMeetingRepository, EndpointRepository endpointRepository, IObtpPolicy obtpPolicy)
        {
            _logger = logger;
            _appSettings = appSettings;
            _obtpManagerFactory = obtpManagerFactory;
            _scheduledMeetingRepository = scheduledMeetingRepository;
            _endpointRepository = endpointRepository;
            _obtpPolicy = obtpPolicy;
        }

        /// <summary>
        /// A participant is ready for OBTP when its room is configured with at least one video
        /// system that has OBTP switched on.
        /// </summary>
        public bool IsParticipantReady(ScheduledParticipant participant)
        {
            var endpoint = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
            return endpoint != null && endpoint.VideoSystems.Any(x => x != null && x.obtp);
        }

        /// <summary>
        /// Writes all bookings of the room for the next 24 hours that the policy lets through to the
        /// video system. On success the dial info of the room for this video system is marked as
        /// pushed in each of those meetings.
        /// </summary>
        public bool SendOBTPMessage(ApplicationSettings appSettings, EndpointHardware videoSystem, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default)
        {
            var manager = _obtpManagerFactory.GetObtpEndpointManager(videoSystem);
            if (manager == null)
            {
                _logger.JalviviaWarning($"No One-Button-To-Push manager for endpoint type {videoSystem.EndpointType} of {alias}");
                return false;
            }

            videoSystem.SystemIPAddress = _endpointRepository.GetVideoSystemIpAddress(videoSystem);
            var meetings = _scheduledMeetingRepository.FindOngoingAndNext24HrsMeetingsByEmail(alias)
                .Where(x => _obtpPolicy.ShouldSendOBTP(x, videoSystem))
                .ToList();

            if (!manager.updateOBTP(videoSystem, meetings, alias, addOrganizerToSubject, deleteSubject, cancellationToken))
            {
                return false;
            }

            foreach (var meeting in meetings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _scheduledMeetingRepository.MergeUpsert(meeting, x =>
                {
                    foreach (var participant in x.participants.Where(p => p.EmailAddress.EqualsIgnoreCase(alias)))
                    {
                        foreach (var dialInfo in participant.DialInfo.Where(d => d.VideoSystemId == videoSystem.VideoSystemId))
                        {
                            dialInfo.OBTPMessagePushed = true;
                        }
                    }
                });
            }

            return true;
        }
    }
}
