/*
 * Holds a settable, initially empty list of calendar strings, registered below as a singleton.
 */
namespace DorviLia.JoinById;

public class CalendarsToReadFrom
{
    public List<string> Calendars { get; set; } = [];
}
