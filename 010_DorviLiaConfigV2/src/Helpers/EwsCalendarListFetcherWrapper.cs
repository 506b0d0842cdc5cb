/*
 * Fetches the rooms reachable through an EWS connection. It copies the URL, username, domain and
 * the stored password as-is (not decrypted here) into a connection config for CalendarListFetcher,
 * then flattens the returned lists.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Utils;

namespace DorviLia.ConfigV2.Helpers;

public class EwsCalendarListFetcherWrapper : ICalendarListFetcherWrapper
{
    private EwsConnection _connection;
    private readonly CalendarListFetcher _calendarListFetcher;

    public EwsCalendarListFetcherWrapper(EwsConnection connection, ILogger<CalendarListFetcher> logger)
    {
        _connection = connection;
        _calendarListFetcher = new CalendarListFetcher(logger);
    }

    public async Task<List<JoinAvailableRoom>> FetchCalendarList(IProgress<string> progress, string filter = null)
    {
        var connection = new ConnectionTypeConfig { Connection = new() { ConnectionType = ConnectionType.EWS, EwsUrl = _connection.EwsUrl, EwsUsername = _connection.EwsUsername, EwsDomain = _connection.EwsDomain, EwsPassword = _connection.EwsPassword } };
        var result = await _calendarListFetcher.GetCalendarLists(connection, progress, filter);
        // Rooms from all lists are merged, and only the first room for each address is kept, so a
        // room listed twice appears once.
        var calendarList = result.SelectMany(list => list.Rooms).DistinctBy(x => x.Address).ToList();
        return calendarList;
    }
}
