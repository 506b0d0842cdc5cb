/*
 * Decides whether OBTP is sent for a meeting based on its BasicMeetingType. Global exclusions from
 * ApplicationSettings apply first, then each endpoint's own exclusions, and SendingOBTP returns
 * true as soon as any endpoint passes both.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    public class ObtpPolicy : IObtpPolicy
    {
        private readonly ApplicationSettings appSettings;

        public ObtpPolicy(ApplicationSettings appSettings)
        {
            this.appSettings = appSettings;
        }

        public bool ShouldSendOBTP(ScheduledMeeting meeting)
        {
            // The Count check only skips the lookup; an empty exclusion list allows every type
            // either way.
            if (appSettings.GlobalObtpExclusions.Count > 0 && appSettings.GlobalObtpExclusions.Contains(meeting.BasicMeetingType))
            {
                return false;
            }
            return true;
        }

        public bool ShouldSendOBTP(ScheduledMeeting meeting, EndpointHardware endpoint)
        {
            if (!ShouldSendOBTP(meeting))
            {
                return false;
            }
            
            if (endpoint.ObtpExclusions.Contains(meeting.BasicMeetingType))
            {
                return false;
            }
            
            return true;
        }

        public bool SendingOBTP(ScheduledMeeting meeting, List<EndpointHardware> endpoints)
        {
            foreach (var endpoint in endpoints)
            {
                if (ShouldSendOBTP(meeting, endpoint))
                {
                    return true;
                }
            }

            // An empty endpoint list, or one where every endpoint excludes the meeting type,
            // yields false.
            return false;
        }
    }
}
