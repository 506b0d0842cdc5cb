/*
 * Graph room listing in two steps: fetch the room lists, then pass one of them as roomGroup to get
 * the rooms it contains.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using DorviLia.Core.Library;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.Core.Integrations;

public interface IMicrosoftGraphRoomListApi
{
    public Task<List<CalendarRoom>> GetRoomLists();
    public Task<List<CalendarRoom>> GetRooms(CalendarRoom roomGroup);
}
