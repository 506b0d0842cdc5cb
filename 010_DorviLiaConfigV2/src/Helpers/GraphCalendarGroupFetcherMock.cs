/*
 * Returns made-up Graph calendar group pages without any remote call: each page request yields
 * twenty groups named Mock Group 1 to 20 with random ids, and every requested group reports one
 * member.
 */
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.ConfigV2.Helpers;

public class GraphCalendarGroupFetcherMock : ICalendarGroupFetcher
{
    public Task<CalendarGroupPage> GetCalendarGroupStart(GraphConnection graphConnection, int pageSize, int skip,
        string filter)
    {
        // The connection, page size, skip and filter are not read. The Select is deferred, so each
        // enumeration of CalendarGroups makes fresh Guids and ids differ between passes; Count is
        // fixed at 2.
        var groups = Enumerable.Range(1, 20).Select(i => new GraphGroupViewModel
        {
            Id = Guid.NewGuid().ToString(),
            Name = $"Mock Group {i}"
        });

        return Task.FromResult(new CalendarGroupPage
        {
            Count = 2,
            CalendarGroups = groups
        });
    }

    public Task<CalendarGroupPage> GetNext(GraphConnection graphConnection, string nextLink)
    {
        var groups = Enumerable.Range(1, 20).Select(i => new GraphGroupViewModel
        {
            Id = Guid.NewGuid().ToString(),
            Name = $"Mock Group {i}"
        });

        return Task.FromResult(new CalendarGroupPage
        {
            Count = 2,
            CalendarGroups = groups
        });
    }

    Task<Dictionary<string, int?>> ICalendarGroupFetcher.GetGroupMemberCount(GraphConnection graphConnection,
        List<string> groupIds)
    {
        // Maps each requested id to a count of 1; a duplicate id in the list makes ToDictionary
        // throw an ArgumentException.
        return Task.FromResult(groupIds.ToDictionary(x => x, _ => (int?)1));
    }
}
