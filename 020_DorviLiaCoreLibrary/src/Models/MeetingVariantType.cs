/*
 * Meeting variants numbered 0 to 5. Each alias shares its base member's value, so SeriesMaster and
 * EVERY_OCCURRENCE both equal RecurringMaster (3), and comparing or parsing an alias yields that
 * same value.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Core.Library.Models
{
    public enum MeetingVariantType
    {
        Single = 0,
        Occurrence = 1,
        Exception = 2,
        RecurringMaster = 3,
        LiveMeeting = 4,
        NoVariant = 5,

        // The names the calendar integrations use for the same variants.
        SingleInstance = Single,
        Nonrecurring = Single,
        Recurring = Occurrence,
        RecurringOrphan = Occurrence,
        Modified = Exception,
        SeriesMaster = RecurringMaster,
        EVERY_OCCURRENCE = RecurringMaster
    }
}
