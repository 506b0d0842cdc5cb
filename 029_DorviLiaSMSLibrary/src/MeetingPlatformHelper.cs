/*
 * Maps a BasicmeetingtypeEnum value to a platform name, checking the Teams family first through
 * ConnectMeetingTypeIdentifier, then Google Meet, then Webex.
 */
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.SMS.Library
{
    public static class MeetingPlatformHelper
    {
        public static string GetMeetingPlatform(BasicmeetingtypeEnum meetingType)
        {
            if (ConnectMeetingTypeIdentifier.IsTeamsMeeting(meetingType))
            {
                return "MicrosoftTeams";
            }
            else if (meetingType == BasicmeetingtypeEnum.GOOGLEMEET)
            {
                return "GoogleMeet";
            }
            else if (meetingType == BasicmeetingtypeEnum.WEBEXMEETING)
            {
                return "Webex";
            }
            else
            {
                // Every other meeting type yields an empty string rather than null or an
                // exception.
                return string.Empty;
            }

        }
    }
}
