/*
 * Enumerates supported video meeting kinds and the three search modes.
 */
namespace DorviLia.EndpointLogistics.Models
{
    public enum VideoMeetingType { None, AtMeet, AtWebex, Teams, OTV }

    public enum SearchType { Free, FromStart, Ending }
}
