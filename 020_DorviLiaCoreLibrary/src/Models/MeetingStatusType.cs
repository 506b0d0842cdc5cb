using System.ComponentModel.DataAnnotations;

namespace DorviLia.Core.Library.Models
{
    public enum MeetingStatusType
    {
        /// <summary>
        /// Invalid is zero and so the default; the real statuses start at ten.
        /// </summary>
        Invalid = 0,

        Busy = 10,

        Free = 11,

        Pending = 12,

        // The names the calendar integrations use for the same statuses: a booked meeting is
        // busy and ok, an unknown one invalid.
        none = Invalid,
        Unknown = Invalid,
        ok = Busy,
        BUSY = Busy,
        WillStart = Busy,
        Meetingisbooked = Busy,
        FREE = Free,
        Meetingisnotbooked = Free,
        Tentative = Pending,
        TENTATIVE = Pending,
    }
}
