/*
 * Adapts CalendarListFetcher to ICalendarListFetcherWrapper for one Graph connection. It flattens
 * the room lists into a single list of rooms with one entry per address.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Utils;

namespace DorviLia.ConfigV2.Helpers
{
    public class GraphCalendarListFetcherWrapper : ICalendarListFetcherWrapper
    {
        private GraphConnection _connection;
        private readonly CalendarListFetcher _calendarListFetcher;
        public GraphCalendarListFetcherWrapper(GraphConnection connection, ILogger<CalendarListFetcher> logger)
        {
            _connection = connection;
            _calendarListFetcher = new CalendarListFetcher(logger);

        }
        /// <summary>
        /// DistinctBy keeps the first room found for each address in list order, so a room that
        /// sits in several lists appears once.
        /// </summary>
        public async Task<List<JoinAvailableRoom>> FetchCalendarList(IProgress<string> progress, string? filter = null)
        {
            var lists = await _calendarListFetcher.GetCalendarLists(_connection, progress, filter);
            return lists
                .SelectMany(list => list.Rooms)
                .DistinctBy(x => x.Address)
                .ToList();
        }
    }
}
