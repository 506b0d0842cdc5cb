/*
 * Repairs cross-references between configuration lists that are stored as JSON strings in the
 * database: rooms, video systems, VMR pools, debooking policies and connections. Each endpoint
 * reads the values it needs by config id and deserializes them with Newtonsoft.Json. It then
 * adjusts the room and related entries in memory and writes the serialized result back with
 * UpdateConfigById. The endpoints share no state beyond the injected handlers and can be called in
 * any order, because each one reads fresh values on every call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Utils;
using ConnectionsHelper = DorviLia.Config.Library.Utils.ConnectionsHelper;
using DorviLia.ConfigTool.Database;
using DorviLia.ConfigTool.Models;
using DorviLia.Core.Library;

namespace DorviLia.ConfigTool.Controllers;

[Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
[Route("api/[controller]")]
[ApiController]
public class CleanupController : ControllerBase
{
    private readonly IDbHandler _dbHandler;
    private readonly IJobManager _jobManager;
    public CleanupController(IDbHandler dbHandler, IJobManager jobManager)
    {
        _dbHandler = dbHandler;
        _jobManager = jobManager;
    }

    /// <summary>
    /// Rebuilds each room's video system list from the current video systems rather than pruning
    /// stale ids.
    /// </summary>
    [HttpPut("videosystems")]
    public async Task CleanUpVideoSystems()
    {
        //Update rooms without videosystems
        int roomConfigId = 64;
        int videoSystemsConfigId = 1066;
        string? roomsJsonString = await _dbHandler.GetConfigValue(roomConfigId);
        List<RoomsViewModel> rooms = new List<RoomsViewModel>();
        // With no stored rooms there is nothing to rebuild, so nothing is written back.
        if (string.IsNullOrEmpty(roomsJsonString))
        {
            return;
        }

        rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsJsonString);

        string? systemsJsonString = await _dbHandler.GetConfigValue(videoSystemsConfigId);
        List<VideoSystemViewModel> videoSytems = new List<VideoSystemViewModel>();
        if (!string.IsNullOrEmpty(systemsJsonString))
        {
            videoSytems = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(systemsJsonString);
        }
        // Clearing every list first drops links to systems that were deleted, disabled or moved to
        // another room.
        foreach(var room in rooms)
        {
            room.VideoSytemsIds = new List<string>();
        }
        foreach (var videoSystem in videoSytems)
        {
            // Only enabled systems whose RoomID matches an existing room are linked. For example,
            // enabled system A and disabled system B both in room R1 leave R1 with [A].
            if(!string.IsNullOrEmpty(videoSystem.RoomID) && videoSystem.Enabled && rooms.Any(r => r.UniqueId == videoSystem.RoomID))
            {
                // If several rooms share a UniqueId, only the first one gets the system.
                var room = rooms.First(r => r.UniqueId == videoSystem.RoomID);
                room.VideoSytemsIds.Add(videoSystem.UniqueId);
            }
        }
        string config = JsonConvert.SerializeObject(rooms);
        // The rooms are written back even when no list changed.
        await _dbHandler.UpdateConfigById(roomConfigId,config);
    }

    /// <summary>
    /// Clears the VMR pool reference on rooms that point to a pool that no longer exists.
    /// </summary>
    [HttpPut("vmrpools")]
    public async Task CleanUpVmrPools()
    {
        //Update rooms without vmr pools
        int vmrPoolsConfigId = 1065;
        int roomConfigId = 64;
        int videoSystemsConfigId = 1066;
        string? vmrJsonString = await _dbHandler.GetConfigValue(vmrPoolsConfigId);
        List<VmrPoolViewModel> vmrPools = new List<VmrPoolViewModel>();
        if (!string.IsNullOrEmpty(vmrJsonString))
        {
            vmrPools = JsonConvert.DeserializeObject<List<VmrPoolViewModel>>(vmrJsonString);
        }

        string? roomsJsonString = await _dbHandler.GetConfigValue(roomConfigId);
        List<RoomsViewModel> rooms = new List<RoomsViewModel>();
        if (!string.IsNullOrEmpty(roomsJsonString))
        {
            rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsJsonString);
        }


        // Guards against JSON that deserializes to null, such as the literal "null".
        if(rooms == null || vmrPools == null)
        {
            return;
        }

        string? systemsJsonString = await _dbHandler.GetConfigValue(videoSystemsConfigId);
        List<VideoSystemViewModel> videoSytems = new List<VideoSystemViewModel>();
        if (!string.IsNullOrEmpty(systemsJsonString))
        {
            videoSytems = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(systemsJsonString);
        }
        bool updateRooms = false;
        foreach (var room in rooms)
        {
            // With no stored pools the list is empty, so every room that has a pool id is cleared.
            // For example, a room with "p2" and pools [p1] ends with "".
            if(!string.IsNullOrEmpty(room.VmrPoolId) && !vmrPools.Any(p => p.Id == room.VmrPoolId))
            {
                room.VmrPoolId= "";
                updateRooms = true;
            }
        }
        // The database is written only when at least one room changed.
        if (updateRooms)
        {

            string roomConfig = JsonConvert.SerializeObject(rooms);
            await _dbHandler.UpdateConfigById(roomConfigId, roomConfig);
        }
    }

    /// <summary>
    /// Resets rooms that reference a missing debooking policy to "Default".
    /// </summary>
    [HttpPut("joinpolicies")]
    public async Task CleanUpJoinPolicies()
    {
        //Update rooms without debookpolicies
        int policyConfigId = 1069;
        int roomConfigId = 64;
        string? policyJsonString = await _dbHandler.GetConfigValue(policyConfigId);
        List<SotDebookingPolicyViewModel> policies = new List<SotDebookingPolicyViewModel>();
        if (!string.IsNullOrEmpty(policyJsonString))
        {
            policies = JsonConvert.DeserializeObject<List<SotDebookingPolicyViewModel>>(policyJsonString);
        }

        string? roomsJsonString = await _dbHandler.GetConfigValue(roomConfigId);
        List<RoomsViewModel> rooms = new List<RoomsViewModel>();
        if (!string.IsNullOrEmpty(roomsJsonString))
        {
            rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsJsonString);
        }


        if (policies == null || rooms == null)
        {
            return;
        }
        bool updateRooms = false;

        foreach (var room in rooms)
        {
            // "none" and "default" are compared case-insensitively and kept as special values
            // rather than being checked against the policy list. For example, a room with
            // "Policy-9", when no such uniqueId exists, becomes "Default".
            if (!string.IsNullOrEmpty(room.SotDebookingPolicyId) 
                && room.SotDebookingPolicyId.ToLower() != "none"
                && room.SotDebookingPolicyId.ToLower() != "default"
                && !policies.Any(p => p.uniqueId == room.SotDebookingPolicyId))
            {
                room.SotDebookingPolicyId = "Default";
                updateRooms = true;
            }
        }
        if (updateRooms)
        {

            string roomConfig = JsonConvert.SerializeObject(rooms);
            await _dbHandler.UpdateConfigById(roomConfigId, roomConfig);
        }
    }

    /// <summary>
    /// Passes the raw stored string, which may be null or empty, to ConnectionsHelper.AddConnection
    /// and saves the list it returns.
    /// </summary>
    [HttpPut("license")]
    public async Task AddGatewaysFromLicense(GatewayCloudConnection connection)
    {
        int connectionsId = 17;
        string? connectionsJsonString = await _dbHandler.GetConfigValue(connectionsId);
        List<Connection> connections = ConnectionsHelper.AddConnection(connectionsJsonString,connection);
        await _dbHandler.UpdateConfigById(connectionsId, JsonConvert.SerializeObject(connections));
    }

    /// <summary>
    /// Removes every MCU connection, the VMR pools bound to those connections, and the room
    /// references to those pools. It then blanks the preferred dial-out location on video systems
    /// with DialOption "2".
    /// </summary>
    [HttpPut("licenseccw")]
    public async Task CleanUpLicense()
    {
        int connectionsId = 17;
        string? connectionsJsonString = await _dbHandler.GetConfigValue(connectionsId);
        List<Connection> connections = new List<Connection>();
        if (!string.IsNullOrEmpty(connectionsJsonString))
        {
            connections = ConnectionsHelper.GetConnections(connectionsJsonString);
        }

        int vmrPoolsId = 1065;
        string? vmrJsonString = await _dbHandler.GetConfigValue(vmrPoolsId);
        List<VmrPoolViewModel> vmrPools = new List<VmrPoolViewModel>();
        if (!string.IsNullOrEmpty(vmrJsonString))
        {
            vmrPools = JsonConvert.DeserializeObject<List<VmrPoolViewModel>>(vmrJsonString);
        }

        int roomsId = 64;
        string? roomsJsonString = await _dbHandler.GetConfigValue(roomsId);
        List<RoomsViewModel> rooms = new List<RoomsViewModel>();
        if (!string.IsNullOrEmpty(roomsJsonString))
        {
            rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsJsonString);
        }
        int videoSystemsId = 1066;
        string? systemsJsonString = await _dbHandler.GetConfigValue(videoSystemsId);
        List<VideoSystemViewModel> videoSystems = new List<VideoSystemViewModel>();
        if (!string.IsNullOrEmpty(systemsJsonString))
        {
            videoSystems = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(systemsJsonString);
        }

        foreach (var connection in connections)
        {
            if(connection.ConnectionType == ConnectionType.MCU)
            {
                if(vmrPools != null && rooms != null)
                {
                    // Where is lazy, so each Any call below re-reads vmrPools. This only works
                    // because the pools are removed after the rooms are cleared.
                    var vmrPoolGateway = vmrPools.Where(v => v.MCUid == connection.Id);
                    foreach (var room in rooms)
                    {
                        // A room whose pool belongs to this MCU loses its pool reference. For
                        // example, pool P with MCUid equal to this connection's Id clears rooms
                        // that use P.
                        if (vmrPoolGateway.Any(v=>v.Id == room.VmrPoolId))
                        {
                            room.VmrPoolId = "";
                        }
                    }
                    // Removing the pools here, after the room loop, keeps the lazy query above
                    // populated while the rooms are checked.
                    vmrPools.RemoveAll(v => v.MCUid == connection.Id);
                }
            }
        }
        if(videoSystems != null)
        {
            // This applies to every video system, whichever connections were removed.
            foreach (var system in videoSystems)
            {
                if(system.DialOption == "2")
                {
                    system.PreferredDialOutLocation = "";
                }
            }
        }
        // The MCU connections are removed after the loop, because removing them inside the foreach
        // would modify the list while it is being enumerated.
        connections.RemoveAll(c => c.ConnectionType == ConnectionType.MCU);
        // All four lists are written back on every call, even when unchanged: video systems,
        // rooms, pools, then connections.
        string videoSystemJson = JsonConvert.SerializeObject(videoSystems);
        await _dbHandler.UpdateConfigById(videoSystemsId, videoSystemJson);
        string roomJson = JsonConvert.SerializeObject(rooms);
        await _dbHandler.UpdateConfigById(roomsId,roomJson);
        string vmrPoolJson = JsonConvert.SerializeObject(vmrPools);
        await _dbHandler.UpdateConfigById(vmrPoolsId, vmrPoolJson);
        string connectionJson = JsonConvert.SerializeObject(connections);
        await _dbHandler.UpdateConfigById(connectionsId, connectionJson);
    }
}
