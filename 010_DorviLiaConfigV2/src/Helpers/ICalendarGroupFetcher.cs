/*
 * Pages through the calendar groups of a Graph connection: a first call takes page size, skip and
 * filter, and later calls take a next link. A third call gets member counts per group id.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers
{
    public interface ICalendarGroupFetcher
    {
        Task<CalendarGroupPage> GetCalendarGroupStart(GraphConnection graphConnection, int pageSize, int skip, string filter);
        Task<CalendarGroupPage> GetNext(GraphConnection graphConnection, string nextLink);
        Task<Dictionary<string, int?>> GetGroupMemberCount(GraphConnection graphConnection, List<string> groupIds);
    }
}
