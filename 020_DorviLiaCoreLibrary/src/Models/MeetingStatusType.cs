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
    }
}
