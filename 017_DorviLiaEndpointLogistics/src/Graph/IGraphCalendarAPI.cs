/*
 * Declares calendar operations against Microsoft Graph. These cover creating meetings from raw
 * fields or a GraphMeetingModel, updating, deleting and forwarding them, reading a calendar's
 * events, and looking up users. It also derives a meeting's clean global object id, which
 * BotClient uses as the key for its tracked calls.
 */
using DorviLia.EndpointLogistics.Models.Graph;

using Microsoft.Graph.Models;

namespace DorviLia.EndpointLogistics.Graph
{
    public interface IGraphCalendarAPI
    {
        Task<Event> CreateMeeting(bool isOnlineMeeting, string calendarId, string subject, ItemBody body, string location, DateTime start, DateTime end, List<string> attendees, List<string> resources);
        Task<Event?> CreateMeeting(string calendarId, GraphMeetingModel meetingInfo);
        Task DeleteMeeting(string calendarId, string eventId);
        Task ForwardMeeting(List<Recipient> recipients, string eventId, string calendarId);
        Task<List<GraphUserModel>> GetAllUsers();
        Task<List<Event>> GetCalendarEvents(string calendarId);
        string GetCleanGlobalObjectId(Event meeting);
        Task<GraphUserModel> GetUser(string calendarId);
        Task UpdateMeeting(string calendarId, string eventId, GraphMeetingModel updatedMeetingInfo);
    }
}
