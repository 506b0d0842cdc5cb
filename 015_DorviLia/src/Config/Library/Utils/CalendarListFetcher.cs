/*
 * Builds lists of bookable rooms, grouped into named room lists, from a configured calendar
 * backend: EWS, Google, or Microsoft Graph in the commercial or one of two government clouds. The
 * GraphConnection overload turns its credentials into a ConnectionTypeConfig and hands off to the
 * main overload, which switches on the connection type. For Graph it first tries the Places API.
 * If that throws and a Graph email is configured, it retries with the room-list API. The optional
 * filter narrows rooms on the way out, and progress text is reported as each group is read.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Attributes;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.GoogleCalendar;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.Config.Library.Utils;

public class CalendarListFetcher(ILogger<CalendarListFetcher> logger)
{
    private readonly ILogger<CalendarListFetcher> _logger = logger;

    /// <summary>
    /// Fills only the connection type, tenant, client ID and secret, so no Graph email or proxy
    /// details are set here. The secret passes through unchanged, and tryDecrypt is applied later
    /// when the Graph APIs are built.
    /// </summary>
    public Task<List<JoinAvailableRoomLists>> GetCalendarLists(GraphConnection graphConnection, IProgress<string> progress, string filter = null)
    {
        var connectionTypeConfig = new ConnectionTypeConfig()
        {
            Connection = new CalendarConnectionTypeViewModel()
            {
                ConnectionType = GetConnectionType(graphConnection.MicrosoftEnvironment),
                GraphTenantId = graphConnection.TenantId,
                GraphClientId = graphConnection.ClientId,
                GraphClientSecret = graphConnection.ClientSecret,
            }
        };
        return GetCalendarLists(connectionTypeConfig, progress, filter);
    }

    /// <summary>
    /// Any environment other than GCC High (US_GOV_L4_GRAPH) or DoD (US_GOV_L5_DOD_GRAPH) maps to the commercial Graph connection.
    /// </summary>
    static ConnectionType GetConnectionType(GraphEnvironment microsoftEnvironment)
    {
        ConnectionType connectionType = microsoftEnvironment switch
        {
            GraphEnvironment.US_GOV_L4_GRAPH => ConnectionType.US_GOV_L4_GRAPH,
            GraphEnvironment.US_GOV_L5_DOD_GRAPH => ConnectionType.US_GOV_L5_DOD_GRAPH,
            _ => ConnectionType.GRAPH
        };
        return connectionType;
    }

    [PendingRemoval("Can be removed whenever ConfigV1 is removed")]
    public async Task<List<JoinAvailableRoomLists>> GetCalendarLists(ConnectionTypeConfig connectionTypeConfig, IProgress<string> progress, string filter = null)
    {
        // Null when no proxy details are configured; the same proxy value is passed to whichever
        // API gets built.
        var proxy = connectionTypeConfig.ProxyServerDetails?.ToWebProxy();
        switch (connectionTypeConfig.Connection.ConnectionType)
        {
            case ConnectionType.EWS:
                {
                    var ews = new MicrosoftEWSRoomListApi(
                        connectionTypeConfig.Connection.EwsUsername,
                        connectionTypeConfig.Connection.EwsPassword.tryDecrypt(),
                        connectionTypeConfig.Connection.EwsDomain,
                        connectionTypeConfig.Connection.EwsUrl,
                        proxy
                    );
                    var rooms = await ews.GetRooms();
                    // A null result is treated as an error, while an empty list simply yields an
                    // empty result.
                    if (rooms == null)
                    {
                        throw new Exception("No groups found");
                    }
                    var ewsList = new List<JoinAvailableRoomLists>();
                    progress.Report(rooms.Count + " groups found");
                    foreach (var room in rooms)
                    {
                        var group = new JoinAvailableRoomLists
                        {
                            Name = room.Name
                        };
                        progress.Report("Adding group " + room.Name);
                        // Rooms are fetched one room list at a time, so N room lists cost N+1
                        // calls to the server.
                        var roomListRooms = await ews.GetRooms(room);
                        group.Rooms = [];
                        foreach (var r in FilterRooms(roomListRooms, filter))
                        {
                            group.Rooms.Add(new JoinAvailableRoom
                            {
                                Name = r.Name,
                                Address = r.Address,
                            });
                        }
                        // Groups that are empty, or whose rooms were all removed by the filter,
                        // are left out of the result.
                        if (group.Rooms.Any())
                        {
                            ewsList.Add(group);
                        }
                    }
                    return ewsList;
                }
            case ConnectionType.GOOGLE:
            case ConnectionType.GOOGLE_USER_ACCOUNT:
                {
                    var googleCreds = connectionTypeConfig.Connection;
                    var g = new GoogleRoomListApi(_logger, googleCreds.GoogleEmail, googleCreds.GoogleFileContents.tryDecrypt(), googleCreds.GoogleClientId, googleCreds.GoogleClientSecret.tryDecrypt(), googleCreds.GoogleRefreshToken.tryDecrypt(), proxy);
                    var rooms = await g.GetRooms();
                    if (rooms == null)
                    {
                        throw new Exception("No groups found");
                    }
                    var googleList = new List<JoinAvailableRoomLists>();
                    progress.Report(rooms.Count + " groups found");
                    // The Google branch builds no per-list grouping: all rooms go into one group
                    // named "All Rooms". That group is added even when the filter leaves it empty.
                    var group = new JoinAvailableRoomLists
                    {
                        Name = "All Rooms"
                    };
                    group.Rooms = [];
                    foreach (var room in FilterRooms(rooms, filter))
                    {
                        group.Rooms.Add(new JoinAvailableRoom
                        {
                            Name = room.Name,
                            Address = room.Address,
                        });
                    }
                    googleList.Add(group);
                    return googleList;
                }
            case ConnectionType.GRAPH:
            case ConnectionType.US_GOV_L4_GRAPH:
            case ConnectionType.US_GOV_L5_DOD_GRAPH:
                {
                    // The advanced URL overrides are used only for ConnectionType.GRAPH; the two
                    // government types always use their fixed URL sets.
                    var apiUrl = string.IsNullOrEmpty(connectionTypeConfig.Connection.GraphAdvancedApiUrl) ? GraphUrlConfigs.GRAPH.ApiUrl : connectionTypeConfig.Connection.GraphAdvancedApiUrl;
                    var authUrl = string.IsNullOrEmpty(connectionTypeConfig.Connection.GraphAdvancedAuthUrl) ? GraphUrlConfigs.GRAPH.AuthUrl : connectionTypeConfig.Connection.GraphAdvancedAuthUrl;
                    try
                    {
                        return connectionTypeConfig.Connection.ConnectionType switch
                        {
                            ConnectionType.GRAPH => await GetRoomsMsGraphPlaces(connectionTypeConfig, proxy, apiUrl, authUrl, progress, filter),
                            ConnectionType.US_GOV_L4_GRAPH => await GetRoomsMsGraphPlaces(connectionTypeConfig, proxy, GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl, GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl, progress, filter),
                            ConnectionType.US_GOV_L5_DOD_GRAPH => await GetRoomsMsGraphPlaces(connectionTypeConfig, proxy, GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl, GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl, progress, filter),
                            _ => throw new NotImplementedException()
                        };
                    }
                    // Places API will throw an exception if the account doesn't have Microsoft Places (yet) or is otherwise unable to access it
                    catch when (!string.IsNullOrEmpty(connectionTypeConfig.Connection.GraphEmail))
                    {
                        // Reached only when the Places attempt threw and a Graph email is set.
                        // With no email the exception filter is false and the original exception
                        // propagates. This includes the exception raised by
                        // LogIfMissingPlacesRights.
                        return connectionTypeConfig.Connection.ConnectionType switch
                        {
                            ConnectionType.GRAPH => await GetRoomsMsGraphRoomList(connectionTypeConfig, proxy, apiUrl, authUrl, progress, filter),
                            ConnectionType.US_GOV_L4_GRAPH => await GetRoomsMsGraphRoomList(connectionTypeConfig, proxy, GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl, GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl, progress, filter),
                            ConnectionType.US_GOV_L5_DOD_GRAPH => await GetRoomsMsGraphRoomList(connectionTypeConfig, proxy, GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl, GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl, progress, filter),
                            _ => throw new NotImplementedException()
                        };
                    }
                }
        }
        throw new NotImplementedException();
    }

    /// <summary>
    /// Differs from the Places variant by also passing GraphEmail to the API it builds.
    /// </summary>
    async Task<List<JoinAvailableRoomLists>> GetRoomsMsGraphRoomList(ConnectionTypeConfig connectionTypeConfig, WebProxy proxy, string apiUrl, string authUrl, IProgress<string> progress, string filter)
    {
        var graphRoomList = new MicrosoftGraphRoomListApi(
            connectionTypeConfig.Connection.GraphClientId,
            connectionTypeConfig.Connection.GraphTenantId,
            connectionTypeConfig.Connection.GraphClientSecret.tryDecrypt(),
            connectionTypeConfig.Connection.GraphEmail,
            proxy,
            apiUrl,
            authUrl
        );
        return await GetRoomsFromGraphApi(graphRoomList, progress, filter);
    }

    async Task<List<JoinAvailableRoomLists>> GetRoomsMsGraphPlaces(ConnectionTypeConfig connectionTypeConfig, WebProxy proxy, string apiUrl, string authUrl, IProgress<string> progress, string filter)
    {
        var graphPlaces = new MicrosoftGraphPlacesApi(
            connectionTypeConfig.Connection.GraphClientId,
            connectionTypeConfig.Connection.GraphTenantId,
            connectionTypeConfig.Connection.GraphClientSecret.tryDecrypt(),
            proxy,
            apiUrl,
            authUrl
        );
        try
        {
            // With a non-blank filter, the filtering is done by graphPlaces.GetRooms(filter)
            // rather than by FilterRooms. The result is a single "Filtered rooms" group, returned
            // even if it has no rooms. Without a filter, room lists are walked as on the room-list
            // path, and since the filter is blank nothing is removed.
            if (!string.IsNullOrWhiteSpace(filter))
            {
                var rooms = await graphPlaces.GetRooms(filter);
                progress.Report(rooms.Count + " rooms found");
                return
                [
                    new JoinAvailableRoomLists
                    {
                        Name = "Filtered rooms",
                        Rooms = rooms.Select(room => new JoinAvailableRoom
                        {
                            Name = room.Name,
                            Address = room.Address,
                        }).ToList()
                    },
                ];
            }
            else
            {
                return await GetRoomsFromGraphApi(graphPlaces, progress, filter);
            }
        }
        catch
        {
            // Either throws a new exception if the permission is missing, which replaces the
            // original one, or returns so the original is rethrown. In both cases the caller's
            // fallback sees an exception.
            LogIfMissingPlacesRights(graphPlaces);
            throw;
        }
    }

    private void LogIfMissingPlacesRights(MicrosoftGraphPlacesApi graphPlaces)
    {
        // With no token there are no claims to check, so the method returns and the original
        // exception is rethrown.
        JwtSecurityToken graphPlacesToken = graphPlaces.GraphApi.AuthenticationProvider.Token;
        if (graphPlacesToken is null)
            return;
        // Compares claim values, not claim types. Any claim whose value is exactly
        // "Place.Read.All" counts as having the right.
        if (graphPlacesToken.Claims.All(x => x.Value != "Place.Read.All"))
        {
            throw new Exception("Missing Place.Read.All rights requred for Places api, using deprecated FindRooms api instead");
        }
    }

    /// <summary>
    /// Shared by the Places and room-list backends through IMicrosoftGraphRoomListApi. Empty groups
    /// are dropped here in the same way as in the EWS branch.
    /// </summary>
    async Task<List<JoinAvailableRoomLists>> GetRoomsFromGraphApi(IMicrosoftGraphRoomListApi graphRoomList, IProgress<string> progress, string filter)
    {
        var roomlistCalendars = await graphRoomList.GetRoomLists();
        var msGraphRoomLists = new List<JoinAvailableRoomLists>();
        progress.Report(roomlistCalendars.Count + " groups found");
        foreach (var roomListCalendar in roomlistCalendars)
        {
            var group = new JoinAvailableRoomLists
            {
                Name = roomListCalendar.Name
            };
            progress.Report("Adding group " + roomListCalendar.Name);
            var roomListRooms = await graphRoomList.GetRooms(roomListCalendar);
            group.Rooms = [];
            foreach (var room in FilterRooms(roomListRooms, filter))
            {
                group.Rooms.Add(new JoinAvailableRoom
                {
                    Name = room.Name,
                    Address = room.Address,
                });
            }
            if (group.Rooms.Any())
            {
                msGraphRoomLists.Add(group);
            }
        }
        return msGraphRoomLists;
    }

    /// <summary>
    /// A blank filter returns the input unchanged. Otherwise, for example, filter "conf" keeps a
    /// room named "Conference A" or one with address "CONF-2@…", in any letter case. Null names or
    /// addresses never match. The Where is lazy, so matching runs when the caller enumerates the
    /// result.
    /// </summary>
    static IEnumerable<CalendarRoom> FilterRooms(IEnumerable<CalendarRoom> rooms, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return rooms;
        return rooms.Where(room =>
            (room.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) is true)
            || (room.Address?.Contains(filter, StringComparison.OrdinalIgnoreCase) is true)
        );
    }
}
