/*
 * Compares meeting type values while treating Premise and LocalMeeting as the same type. Both
 * overloads pass each side through Normalize before comparing, and the nullable overload handles
 * nulls itself before delegating to the plain one.
 */
using DorviLia.Appliance.Core.Library.Models.Core;

namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class BasicmeetingtypeEnumExtensions
{
    public static bool IsEquivalentTo(
        this Basicmeetingtype.BasicmeetingtypeEnum meetingType,
        Basicmeetingtype.BasicmeetingtypeEnum otherMeetingType)
    {
        return Normalize(meetingType) == Normalize(otherMeetingType);
    }
    
    public static bool IsEquivalentTo(
        this Basicmeetingtype.BasicmeetingtypeEnum? meetingType,
        Basicmeetingtype.BasicmeetingtypeEnum? otherMeetingType)
    {
        // Two nulls count as equivalent; a null against any value, even Premise, does not.
        if (meetingType == null || otherMeetingType == null)
        {
            return meetingType == otherMeetingType;
        }
        
        return meetingType.Value.IsEquivalentTo(otherMeetingType.Value);
    }
    
    static Basicmeetingtype.BasicmeetingtypeEnum Normalize(
        Basicmeetingtype.BasicmeetingtypeEnum meetingType)
    {
        // Only Premise is remapped, so IsEquivalentTo(Premise, LocalMeeting) is true while every
        // other pair must match exactly.
        return meetingType == Basicmeetingtype.BasicmeetingtypeEnum.Premise
            ? Basicmeetingtype.BasicmeetingtypeEnum.LocalMeeting
            : meetingType;
    }
}
