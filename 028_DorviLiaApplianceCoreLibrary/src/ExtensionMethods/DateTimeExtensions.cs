/*
 * Truncates a DateTime to whole seconds by rebuilding it from its components.
 */
namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class DateTimeExtensions
{
    public static DateTime WithoutMilliseconds(this DateTime dateTime)
    {
        // This constructor sets Kind to Unspecified, so a Utc or Local value loses its kind as
        // well as its milliseconds and sub-millisecond ticks.
        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
    }
}
