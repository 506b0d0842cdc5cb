/*
 * Each constant's value is its own name via nameof, so renaming a constant also changes the string
 * it holds.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core;

public static class ExternalIdentifierSourceType
{
    public const string JoinScheduledMeetingId = nameof(JoinScheduledMeetingId);
    public const string ExchangeGlobalObjectId = nameof(ExchangeGlobalObjectId);
    public const string ICalUid = nameof(ICalUid);
}
