/*
 * Provider-neutral room listing: either all rooms, or the rooms inside a given room group. The
 * Google implementation supports only the first.
 */
using System.Collections.Generic;
using Google.Apis.Http;
using MimeKit;
using System.Net.Mail;
using System.Threading.Tasks;



namespace DorviLia.Core.Integrations;

public interface ICalendarRoomListApi
{
    public Task<List<CalendarRoom>> GetRooms();
    public Task<List<CalendarRoom>> GetRooms(CalendarRoom roomGroup);

}
