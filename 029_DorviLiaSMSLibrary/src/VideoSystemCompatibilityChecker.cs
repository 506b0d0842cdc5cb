using System;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.SMS.Library
{
    public class VideoSystemCompatibilityChecker : IVideoSystemCompatibilityChecker
    {
        private readonly ApplicationSettings _applicationSettings;
        private readonly IEndpointStatusRepository _endpointStatusRepository;

        public VideoSystemCompatibilityChecker(ApplicationSettings applicationSettings, IEndpointStatusRepository endpointStatusRepository)
        {
            _applicationSettings = applicationSettings;
            _endpointStatusRepository = endpointStatusRepository;
        }

        public bool CanUseGateway(string url, BasicmeetingtypeEnum meetingType, ConnectivityType connectivityPreference)
        {
            if (String.IsNullOrEmpty(url)) return false;

            switch (connectivityPreference)
            {
                case ConnectivityType.MicrosoftTeams:
                    return ConnectMeetingTypeIdentifier.IsTeamsMeeting(meetingType);
                case ConnectivityType.Meet:
                    return meetingType == BasicmeetingtypeEnum.GoogleMeet;
                case ConnectivityType.Zoom:
                    return _applicationSettings.AdvancedSettings.UseConnectWithZoom && meetingType == BasicmeetingtypeEnum.Zoom;
                case ConnectivityType.WebEx:
                    return meetingType == BasicmeetingtypeEnum.WebEx;
                default:
                    return false;
            }
        }

        public bool IsCompatible(string uri, string url, BasicmeetingtypeEnum meetingType, string videoSystemId, ConnectivityType connectivityType)
        {
            if(ConnectMeetingTypeIdentifier.IsTeamsMeeting(meetingType) && CanUseGateway(url, meetingType, connectivityType) && 
                String.IsNullOrEmpty(uri) && 
                _endpointStatusRepository.GetStatusValue(videoSystemId, EndpointStatusKeys.WebRtcOn) != "On")
            {
                // return false for video systems that run on Mac or Linux and don't know how to route to a Teams Gateway meeting. This is a work around
                // until the client gets updated to handle routing the meeting correctly. Utilise the WebRtcOn status value to determine if the client is
                // able to handle the webrtc calling.
                return false;
            }

            return true;
        }
    }
}
