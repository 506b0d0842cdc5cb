/*
 * Reads rooms and room lists from the Graph v1.0 places endpoints with an app-only client built
 * from the given credentials. Room lists come back flagged as groups, and a list's email address
 * selects the rooms under it. A text filter searches all rooms by name or address prefix. Each
 * call asks only for display name and email address, logs the outbound IP for the API host, and
 * sorts the results by name.
 */
using Microsoft.Graph;
using Microsoft.Graph.Places.Item.GraphRoomList.Rooms;
using Microsoft.Graph.Places.GraphRoomList;
using Microsoft.Graph.Places.GraphRoom;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users;
using System.Net;
using System.Threading.Tasks;
using DorviLia.Core.Library;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
using System;
using System.Linq;

namespace DorviLia.Core.Integrations;

public class MicrosoftGraphPlacesApi : IMicrosoftGraphRoomListApi
{
    private string apiurl;
    public GraphServiceClient Client { get; private set; }
    public MicrosoftGraphApiClient GraphApi { get; private set; }

    public MicrosoftGraphPlacesApi(string? clientId, string? tenantId, string? clientSecret, WebProxy? proxy = null, string? apiUrl = null, string? authUrl = null)
    {
        GraphApi = new MicrosoftGraphApiClient(clientId, tenantId, clientSecret, proxy, apiUrl, authUrl);

        apiurl = GraphApi.ApiUrl;
        Client = GraphApi.Client;
    }

    /// <summary>
    /// Tests connection and returns any errors
    /// </summary>
    public async Task<bool> TestConnection()
    {
        try
        {
            // Asks for at most one user; any exception, including an authentication failure,
            // becomes false, and so does a null response.
            return await Client.Users.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Top = 1;
            }) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets all room lists
    /// </summary>
    public async Task<List<CalendarRoom>> GetRoomLists()
    {
        var roomLists = await Client.Places.GraphRoomList.GetAsync(x =>
        {
            // Only these two fields are fetched, so the other CalendarRoom fields stay unset.
            x.QueryParameters.Select = ["emailAddress", "displayName"];
        });

        await LogOutboundIp.LogAsync(apiurl);

        return roomLists.Value.Select(x => new CalendarRoom() { Name = x.DisplayName, Address = x.EmailAddress, IsGroup = true }).OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Gets rooms for given roomGroup
    /// </summary>
    public async Task<List<CalendarRoom>> GetRooms(CalendarRoom roomGroup)
    {
        // The list's email address is the key in the places path, so roomGroup must carry the
        // address returned by GetRoomLists.
        var rooms = await Client.Places[roomGroup.Address].GraphRoomList.Rooms.GetAsync(x =>
        {
            x.QueryParameters.Select = ["emailAddress", "displayName"];
        });

        await LogOutboundIp.LogAsync(apiurl);

        return rooms.Value.Select(x => new CalendarRoom() { Name = x.DisplayName, Address = x.EmailAddress }).OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Gets rooms matching the filter, calls graphroom which only returns rooms, searching for names or addresses that start with the given filter.
    /// </summary>
    public async Task<List<CalendarRoom>> GetRooms(string filter)
    {
        // Null input becomes an empty prefix.
        var escapedFilter = EscapeODataString(filter);

        var rooms = await Client.Places.GraphRoom.GetAsync(x =>
        {
            x.QueryParameters.Select = ["emailAddress", "displayName"];
            // Example: the filter O'Neil becomes startswith(displayName,'O''Neil') or
            // startswith(emailAddress,'O''Neil'), which matches on either field.
            x.QueryParameters.Filter = $"startswith(displayName,'{escapedFilter}') or startswith(emailAddress,'{escapedFilter}')";
            x.QueryParameters.Orderby = ["displayName"];
            // Caps the result at 1000 rooms in one page; no further pages are requested.
            x.QueryParameters.Top = 1000;
        });

        await LogOutboundIp.LogAsync(apiurl);

        // The server already orders by displayName; this sort repeats it in memory.
        return rooms.Value.Select(x => new CalendarRoom() { Name = x.DisplayName, Address = x.EmailAddress }).OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Used to escape input for the odata filter object
    /// Only apostrophes need to be escaped https://learn.microsoft.com/en-us/graph/query-parameters?tabs=http#filter-parameter
    /// </summary>
    private static string EscapeODataString(string value)
    {
        // Example: "  it's " becomes "it''s".
        return value?.Replace("'", "''").Trim() ?? string.Empty;
    }
}
