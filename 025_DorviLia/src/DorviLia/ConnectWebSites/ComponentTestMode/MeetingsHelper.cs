/*
 * Turns calendar meetings into matched meeting information using the same matching engine and
 * meeting-info helper that the application code uses, and supplies ready-made calendar meetings to
 * feed it. The constructor creates one ConnectMatchingEngine and hands it to one
 * SynergyMeetingInfoHelper, and every GetMatched call goes through that pair. The public readonly
 * fields are calendar meeting fixtures for Teams, Google Meet, FaceTime, Zoom and a meeting with
 * no body. Most take their start and end from DateTimeOffset.UtcNow, which is read once, when the
 * helper instance is created, so these times are relative to the moment of construction. Two
 * fixtures use fixed timestamps and so do not depend on when the helper is made.
 */
using Microsoft.Extensions.Logging;
using Moq;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.ConnectWebSites.Models;
using DorviLia.FC.Library.Models;

namespace DorviLia.ConnectWebSites.ComponentTestMode;

/// <summary>
/// This class is to help to get the information about the meetings to handle
/// </summary>
public class MeetingsHelper
{
    /// <summary>
    /// Construct the meetings helper 
    /// </summary>
    public MeetingsHelper()
    {
        // LoggerFactory.Create is given an empty configuration, so no logging providers are
        // registered and anything the matching engine logs is dropped. Field initializers run
        // before this constructor body, so all the meeting fixtures already exist by this point,
        // but none of them reads the engine or the helper.
        _matchingEngine = new ConnectMatchingEngine( LoggerFactory.Create( builder => { } ) );

        // The helper receives the same engine instance created on the line above, so matching
        // behaviour is fixed for the lifetime of this MeetingsHelper. The logger is a Moq mock
        // with default loose behaviour: it accepts every logging call and records or prints
        // nothing, so helper log output is not visible in component test mode.
        _meetingInfoHelper = new SynergyMeetingInfoHelper( _matchingEngine, new Mock<ILogger<SynergyMeetingInfoHelper>>().Object );
    }

    /// <summary>
    /// Get the synergy version of the meeting information corresponding to calendar service meeting information
    /// </summary>
    /// <param name="meetingFromCalendar">Meeting from the calendar service</param>
    /// <returns></returns>
    public SynergyMeetingInfoMatched? GetMatched( DorviliaCalendarMeetingInfo meetingFromCalendar )
    {
        // Delegates straight to CreateFromMeeting with no extra checks or conversion. The return
        // type is nullable, so callers must handle a null result; this method adds no null
        // handling of its own. Any of the fixture fields on this class can be passed here. The
        // relative-time fixtures are judged against the times captured when this instance was
        // constructed, so an instance kept for a long time slowly shifts which of them still count
        // as ongoing, ended or upcoming.
        return _meetingInfoHelper.CreateFromMeeting( meetingFromCalendar );
    }


    /// <summary>
    /// The local test meeting ongoing
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo LocalOngoing = new()
    {
        Start = DateTimeOffset.UtcNow.AddMinutes( -30 ),
        End = DateTimeOffset.UtcNow.AddMinutes( 30 ),
        Subject = "Google meeting ongoing",
        Body = null
    };

    /// <summary>
    /// The google meet ongoing
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo GoogleMeetOngoing = new()
    {
        Start = new DateTimeOffset( 2025, 3, 1, 10, 0, 0, TimeSpan.Zero ),
        End = new DateTimeOffset( 2025, 3, 1, 11, 0, 0, TimeSpan.Zero ),
        Subject = "Google meeting ongoing",
        Body =
            "Join with Google Meet\nhttps://meet.google.com/oar-rpsj-tjt?hs=224 meet.google.com/oar-rpsj-tjt\nJoin by phone\n(NO) tel:+47-21-40-03-54;759497029# +47 21 40 03 54\n(PIN: 759497029)\nhttps://tel.meet/oar-rpsj-tjt?pin=1025607977414&amp;hs=0 More joining options"
    };

    /// <summary>
    /// The facetime meeting ongoing
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo FacetimeOngoing = new()
    {
        Start = DateTimeOffset.UtcNow.AddMinutes( -30 ),
        End = DateTimeOffset.UtcNow.AddMinutes( 30 ),
        Subject = "Facetime meeting ongoing",
        Body = "----( Videoanrop )----\n[FaceTime]\nhttps://facetime.apple.com/join#v=1&amp;p=1xBbPR0FEe z4CZEwI1xyA&amp;k=oZHUKOk9BxpW0cEFmn7N64Rizs74s3uVmqVxcpqKSZw\n---===---"
    };

    /// <summary>
    /// The teams meeting ongoing
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo TeamsOngoing = new()
    {
        Start = DateTimeOffset.UtcNow.AddMinutes( -30 ),
        End = DateTimeOffset.UtcNow.AddMinutes( 30 ),
        Subject = "Teams meeting ongoing",
        Body =
            "________________________________________________________________________________\nMicrosoft Teams Need help?\nJoin the meeting now https://teams.microsoft.com/l/meetup-join/19%3ameeting_OWNkZDNiZDMtYjA3Zi00YzQyLTk5YzYtMTg2Y2UyZjNjOTAw%40thread.v2/0?context=%7b%22Tid%22%3a%22fb21c0fc-7083-436d-af33-387159b40096%22%2c%22Oid%22%3a%227cec3aed-a47f-AAAA-9100-2c9e388436a1%22%7d\nMeeting ID: 345 781 056 863\nPasscode: YpgmEA\nFor organizers: Meeting options\nDial-in by Video System\nFrom a video conferencing system please call \"t.meetingID@dialin.example\"\nwhere you replace \"meetingID\" with the Meeting ID found above.\nE.g. \"t.123456789@dialin.example\"\n_________________________________________________________________________"
    };

    /// <summary>
    /// The meeting url of the ongoing Teams meeting
    /// </summary>
    public readonly string TeamsOngoingMeetingUrl =
        "https://teams.microsoft.com/l/meetup-join/19%3ameeting_OWNkZDNiZDMtYjA3Zi00YzQyLTk5YzYtMTg2Y2UyZjNjOTAw%40thread.v2/0?context=%7b%22Tid%22%3a%22fb21c0fc-7083-436d-af33-387159b40096%22%2c%22Oid%22%3a%227cec3aed-a47f-AAAA-9100-2c9e388436a1%22%7d";

    /// <summary>
    /// The Teams meeting with a fixed time, participants and organizer
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo TeamsOngoingFixTime = new()
    {
        Start = new DateTimeOffset( 2025, 3, 1, 10, 0, 0, TimeSpan.Zero ),
        End = new DateTimeOffset( 2025, 3, 1, 11, 0, 0, TimeSpan.Zero ),
        Subject = "Teams meeting ongoing\nT\nL\nO\nL\nT\nL\nO\nL",
        Body =
            "________________________________________________________________________________\nMicrosoft Teams Need help?\nJoin the meeting now https://teams.microsoft.com/l/meetup-join/19%3ameeting_OWNkZDNiZDMtYjA3Zi00YzQyLTk5YzYtMTg2Y2UyZjNjOTAw%40thread.v2/0?context=%7b%22Tid%22%3a%22fb21c0fc-7083-436d-af33-387159b40096%22%2c%22Oid%22%3a%227cec3aed-a47f-AAAA-9100-2c9e388436a1%22%7d\nMeeting ID: 345 781 056 863\nPasscode: YpgmEA\nFor organizers: Meeting options\nDial-in by Video System\nFrom a video conferencing system please call \"t.meetingID@dialin.example\"\nwhere you replace \"meetingID\" with the Meeting ID found above.\nE.g. \"t.123456789@dialin.example\"\n_________________________________________________________________________",
        Participants = new List<Microsoft.Graph.Models.Attendee>
        {
            new()
            {
                // This fixture sets Participants as Microsoft Graph Attendee objects, each
                // carrying an EmailAddress with both an address and a display name. Together with
                // the organizer fields, the multi-line subject and the long repeated location,
                // this gives it the fullest content of all the fixtures. Because its start and end
                // are fixed timestamps rather than values taken from UtcNow, its times stay the
                // same on every run and do not depend on when the helper instance is created.
                EmailAddress = new Microsoft.Graph.Models.EmailAddress { Address = "participant1@example.com", Name = "Participant One" }
            },
            new()
            {
                EmailAddress = new Microsoft.Graph.Models.EmailAddress { Address = "participant2@example.com", Name = "Participant Two" }
            },
            new()
            {
                EmailAddress = new Microsoft.Graph.Models.EmailAddress { Address = "participant3@example.com", Name = "Participant Three" }
            }
        },
        Location = "Teams meeting room Teams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting " +
                   "roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams " +
                   "meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting roomTeams meeting room",
        OrganizerEmail = "willy@wonka.com",
        OrganizerName = "Willy Wonka"
    };

    /// <summary>
    /// Meeting information 
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo TeamsEnded59MinutesAgo = new()
    {
        Start = DateTimeOffset.UtcNow.AddHours( -2 ),
        End = DateTimeOffset.UtcNow.AddHours( -1 ),
        Subject = "Teams meeting ended 1 hour ago",
        Body =
            "________________________________________________________________________________\nMicrosoft Teams Need help?\nJoin the meeting now https://teams.microsoft.com/l/meetup-join/19%3ameeting_OWNkZDNiZDMtYjA3Zi00YzQyLTk5YzYtMTg2Y2UyZjNjOTAw%40thread.v2/0?context=%7b%22Tid%22%3a%22fb21c0fc-7083-436d-af33-387159b40096%22%2c%22Oid%22%3a%227cec3aed-a47f-434d-9100-2c9e388436a1%22%7d\nMeeting ID: 345 781 056 862\nPasscode: YpgmEM\nFor organizers: Meeting options\nDial-in by Video System\nFrom a video conferencing system please call \"t.meetingID@dialin.example\"\nwhere you replace \"meetingID\" with the Meeting ID found above.\nE.g. \"t.123456789@dialin.example\"\n_________________________________________________________________________"
    };

    /// <summary>
    /// Teams meeting with the start delayed for one hour
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo TeamsStartingInOneHour = new()
    {
        Start = DateTimeOffset.UtcNow.AddHours( 1 ),
        End = DateTimeOffset.UtcNow.AddHours( 2 ),
        Subject = "Teams meeting starting in one hour",
        Body =
            "________________________________________________________________________________\nMicrosoft Teams Need help?\nJoin the meeting now https://teams.microsoft.com/l/meetup-join/19%3ameeting_OWNkZDNiZDMtYjA3Zi00YzQyLTk5YzYtMTg2Y2UyZjNjOTAw%40thread.v2/0?context=%7b%22Tid%22%3a%22fb21c0fc-QQQQ-QQQQ-af33-387159b40096%22%2c%22Oid%22%3a%227cec3aed-a47f-AAAA-9100-2c9e388436a1%22%7d\nMeeting ID: 345 781 056 500\nPasscode: AbcDeF\nFor organizers: Meeting options\nDial-in by Video System\nFrom a video conferencing system please call \"t.meetingID@dialin.example\"\nwhere you replace \"meetingID\" with the Meeting ID found above.\nE.g. \"t.123456789@dialin.example\"\n_________________________________________________________________________"
    };

    /// <summary>
    /// The ongoing Zoom meeting
    /// </summary>
    public readonly DorviliaCalendarMeetingInfo OngoingZoomMeeting = new()
    {
        Start = DateTimeOffset.UtcNow.AddHours( -1 ),
        End = DateTimeOffset.UtcNow.AddHours( -1 ),
        Subject = "Ongoing Zoom meeting",
        Body = @"https://zoom.us/j/6228031111"
    };

    /// <summary>
    /// General matching engine for connect
    /// </summary>
    private readonly IMatchingEngine _matchingEngine;

    /// <summary>
    /// Helper for building a combination of data
    /// </summary>
    private readonly SynergyMeetingInfoHelper _meetingInfoHelper;
}
