/*
 * Join is implicitly 0, and therefore the default; JoinById is 1.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard
{
    public enum CalendarSyncApplication
    {
        Join,
        JoinById,
    }
}
