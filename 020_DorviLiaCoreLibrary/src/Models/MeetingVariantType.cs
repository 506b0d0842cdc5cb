using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Core.Library.Models
{
    public enum MeetingVariantType
    {
        /// <summary>
        /// Single is zero, so an unset value reads as Single.
        /// </summary>
        Single = 0,
        Occurrence = 1,
        Exception = 2,
        RecurringMaster = 3
    }
}
