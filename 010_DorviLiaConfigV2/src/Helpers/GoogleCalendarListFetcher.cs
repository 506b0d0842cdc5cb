/*
 * Lists Google calendar resources as join-available rooms. A GoogleCalendarApiWrapper is built on
 * each call with the factory's proxy and the decrypted client secret and refresh token. It is
 * asked for calendars matching the optional filter, and each resource's name and email become a
 * room.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations.GoogleCalendar;

namespace DorviLia.ConfigV2.Helpers;

public class GoogleCalendarListFetcher : ICalendarListFetcherWrapper
{
    private GoogleCalendarWithUserAccount _connection;
    private IConfigV2WebProxyFactory _webProxyFactory;
    private ILogger<GoogleCalendarApiWrapper> _logger;

    public GoogleCalendarListFetcher(GoogleCalendarWithUserAccount connection, IConfigV2WebProxyFactory webProxyFactory, ILogger<GoogleCalendarApiWrapper> logger)
    {
        _connection = connection;
        _webProxyFactory = webProxyFactory;
        _logger = logger;
    }

    public async Task<List<JoinAvailableRoom>> FetchCalendarList(IProgress<string> progress, string filter = null)
    {
        var proxy = _webProxyFactory.CreateWebProxyForCalendar();
        var googleCalendarApiWrapper = new GoogleCalendarApiWrapper(_logger, "", "",_connection.ClientId,
            EncryptionHelper.tryDecrypt(_connection.ClientSecret), 
            EncryptionHelper.tryDecrypt(_connection.RefreshToken), proxy);
        
        var calendarResources = await googleCalendarApiWrapper.GetCalendars(filter);
        var calendarList = calendarResources.Select(cr => new JoinAvailableRoom { Name = cr.ResourceName, Address = cr.ResourceEmail }).ToList();
        // Only the first resource for each email address is kept, so duplicates returned by the
        // API appear once, in first-seen order.
        calendarList = calendarList.GroupBy(r => r.Address).Select(g => g.First()).ToList(); // remove duplicates by address
        return calendarList;
    }
}
