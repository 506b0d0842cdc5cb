/*
 * Declares reads of calendar meetings, their invitees and their participants, plus one write that
 * takes a list of legacy archive rows.
 */
using DorviLia.MeetingReports.Models;

using static DorviLia.MeetingReports.Models.CalendarMeeting;

namespace DorviLia.MeetingReports
{
    public interface IRepositoryMeetingReports
    {
        IEnumerable<CalendarMeeting> GetAllMeetings();
        IEnumerable<MeetingInvitee> GetAllInvitees();
        IEnumerable<MeetingParticipant> GetAllParticipants();
        void UpdateMeetingTable(List<LegacyArchiveContent> legacyContentRowsItems);
    }
}
