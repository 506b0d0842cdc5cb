/*
 * Client contract for a meetings backend, created by ICoreMeetingsBridgeFactory. It offers paged
 * listing and search of meetings within a start-time window, single-meeting lookup and people
 * counting across aliases. It also covers meeting extension, sharing meeting details and
 * per-resource booking status.
 */
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;

namespace DorviLia.ConferenceControl.CoreBridge;

public interface ICoreMeetingsBridgeClient<T>
{

    Task<SynergyControlMeetingResponse> GetMeetings(DateTime meetingStartFromDate, DateTime meetingStartEndTime, int pageIndex, int pageSize);

    Task<SynergyControlMeetingResponse> GetMeeting(string id);

    Task<int> GetPeopleCountAsync(List<string> allAvailableAliases);

    /// <summary>
    /// timeOutSeconds defaults to 20 on the extension and sharing calls when callers leave it out.
    /// </summary>
    Task<ExtendMeetingResponse> GetMeetingMaxExtensionTime(string id, int timeOutSeconds = 20);
  
    Task<ExtendMeetingResponse> ExtendMeeting(string id, int minutes, int timeOutSeconds = 20);

    Task<SynergyControlMeetingResponse> SearchMeetings(string searchString, DateTime meetingStartFromDate, DateTime meetingStartEndTime, int pageIndex, int pageSize, bool searchbyuri, bool searchbyinvitees, bool searchbysubjectbody);

    Task<ShareMeetingDetailsResponse> ShareMeetingDetails(string meetingId, string username, 
        List<string> inviteeURLs, int timeOutSeconds = 20);

    Task<Dictionary<string, CoreMeetingResourceBookingStatus>> GetMeetingBookingStatus(string calendarMeetingId);
}
