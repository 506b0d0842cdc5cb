/*
 * Google implementation of the room-list contract: it lists every calendar resource through
 * GoogleCalendarApiWrapper and maps each one to a CalendarRoom with its name and resource email.
 * Lookup by room group is not supported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Integrations.GoogleCalendar;

public class GoogleRoomListApi : DorviLia.Core.Integrations.ICalendarRoomListApi
{
    private readonly GoogleCalendarApiWrapper _googleCalendarApi;
    /// <summary>
    /// The wrapper is built right away, so missing or invalid credentials throw at construction.
    /// </summary>
    public GoogleRoomListApi(ILogger logger, string actOnBehalfOf, string serviceAccountKeyJson, string clientId, string clientSecret, string userAccountRefreshToken, WebProxy proxy=null)
    {
        _googleCalendarApi = new GoogleCalendarApiWrapper(logger, actOnBehalfOf, serviceAccountKeyJson, clientId, clientSecret, userAccountRefreshToken, proxy);
    }
    public async Task<List<CalendarRoom>> GetRooms()
    {
        return (await _googleCalendarApi.GetCalendars()).Select(x => new CalendarRoom { Name = x.ResourceName, Address = x.ResourceEmail }).ToList();
    }

    public Task<List<CalendarRoom>> GetRooms(CalendarRoom roomGroup)
    {
        // Google rooms are listed only as one flat set, so callers must use the parameterless
        // GetRooms.
        throw new System.NotSupportedException();
    }
}
