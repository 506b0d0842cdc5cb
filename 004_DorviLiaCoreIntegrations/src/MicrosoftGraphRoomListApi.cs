/*
 * Reads room lists and rooms from the Graph beta API through findRoomLists and findRooms, called
 * on behalf of one mailbox fixed at construction. It wraps a MicrosoftGraphApiBetaClient and keeps
 * that client's Graph client and API URL. Results keep the server's order and carry only name and
 * address. Each lookup logs the outbound IP for the API host after the call.
 */
using Microsoft.Graph.Beta;
using DorviLia.Core.Library;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.Core.Integrations;

public class MicrosoftGraphRoomListApi : IMicrosoftGraphRoomListApi
{
    private string apiurl;
    private GraphServiceClient Client { get; set; }

    private string ActOnBehalfOfEmail { get; }

    public MicrosoftGraphRoomListApi(string? clientId, string? tenantId, string? clientSecret, string actOnBehalfOfEmail, System.Net.WebProxy proxy = null, string apiUrl = null, string authUrl = null)
    {
        ActOnBehalfOfEmail = actOnBehalfOfEmail;
        var client = new MicrosoftGraphApiBetaClient(clientId, tenantId, clientSecret, proxy, apiUrl, authUrl);
        apiurl = client.ApiUrl;
        Client = client.Client;
    }

    /// <summary>
    /// Tests connection and returns any errors
    /// </summary>
    public async Task<bool> TestConnection()
    {
        try
        {
            // Any exception yields false and hides the cause;
            // TestConnectionAndThrowExceptionsForTesting runs the same query but lets the
            // exception surface.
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
    /// Tests connection and throws exceptions
    /// </summary>
    public async Task<bool> TestConnectionAndThrowExceptionsForTesting()
    {
        return await Client.Users.GetAsync(requestConfiguration =>
        {
            requestConfiguration.QueryParameters.Top = 1;
        }) is not null;
    }

    public string GetClientApiUrl()
    {
        return apiurl;
    }

    /// <summary>
    /// Gets all room lists
    /// </summary>
    public async Task<List<CalendarRoom>> GetRoomLists()
    {
        // ActOnBehalfOfEmail becomes the user path segment, and findRoomLists answers relative to
        // that mailbox.
        var roomLists = await Client.Users[ActOnBehalfOfEmail].FindRoomLists.GetAsFindRoomListsGetResponseAsync();

        await LogOutboundIp.LogAsync(apiurl);

        // Room lists are flagged IsGroup, and their Address feeds GetRooms.
        return roomLists.Value.Select(x => new CalendarRoom() { Name = x.Name, Address = x.Address, IsGroup = true }).ToList();
    }

    /// <summary>
    /// Gets rooms and their configuration for given roomGroup
    /// </summary>
    public async Task<List<CalendarRoom>> GetRooms(CalendarRoom roomGroup)
    {
        // roomGroup.Address is passed as the RoomList parameter of findRooms.
        var rooms = await Client.Users[ActOnBehalfOfEmail].FindRoomsWithRoomList(roomGroup.Address).GetAsFindRoomsWithRoomListGetResponseAsync();

        await LogOutboundIp.LogAsync(apiurl);

        return rooms.Value.Select(x => new CalendarRoom() { Name = x.Name, Address = x.Address }).ToList();
    }
}
