/*
 * Builds a list of people-counting sensors from the stored video systems configuration, and writes
 * enabled flags from posted sensor lists back into that configuration. GetCiscoSensors reads the
 * video systems config and keeps entries of type "1" whose PeopleCount capability is true. It
 * replaces that list with the one returned by VideoSystemHelper.GetLatestVideoSystemIPs, maps each
 * entry to a view model, and then fills in room id and name from the rooms config. SetEnabled
 * works in the other direction. It copies each sensor's Enabled value onto the matching video
 * system's PeopleCountTracking and saves the config only when a value changed.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigTool.Models;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.DatabaseModels;

namespace DorviLia.ConfigTool.Code;

public class CiscoSensorHelper
{
    private readonly IDbHandler _dbHandler;
    private readonly ICoreDbHandler _coreDbHandler;

    public CiscoSensorHelper(IDbHandler dbHandler, ICoreDbHandler coreDbHandler)
    {
        _dbHandler = dbHandler;
        _coreDbHandler = coreDbHandler;
    }
    
    /// <summary>
    /// Returns the list built by GetCiscoSensors as a JSON string, so an empty result serialises as
    /// [].
    /// </summary>
    public async Task<string> GetCiscoSensorsSerialised()
    {
        var sensors = await GetCiscoSensors();
        return JsonConvert.SerializeObject(sensors);
    }

    public async Task<List<CiscoSensorViewModel>> GetCiscoSensors()
    {
        var ciscoSensors = new List<CiscoSensorViewModel>();
        var videoSystemsConfig = await _dbHandler.GetConfig((int)ConfigIds.VideoSystems);
        // A missing config, or JSON that deserialises to null (including an empty string), gives
        // an empty list rather than an error.
        if (!videoSystemsConfig.HasValue)
            return ciscoSensors;
        
        var jsonVideoSystems = videoSystemsConfig.Value ?? string.Empty;
        var videoSystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(jsonVideoSystems);
        if (videoSystems == null)
            return ciscoSensors;
        
        videoSystems = videoSystems.Where(v => 
            v.Type == "1" 
            && v.Capability.PeopleCount == true).ToList();

        var videosystemHelper = new VideoSystemHelper(_dbHandler, _coreDbHandler);
        videoSystems = videosystemHelper.GetLatestVideoSystemIPs(videoSystems);
        foreach (var videoSystem in videoSystems)
        {
            ciscoSensors.Add(new CiscoSensorViewModel()
            {
                VideoSystemId = videoSystem.UniqueId,
                Enabled = videoSystem.PeopleCountTracking,
                IP = videoSystem.IPAddress,
                URI = videoSystem.URI
            });
        }

        // Sensors whose video system is not listed in any room keep their room fields unset.
        ciscoSensors = await GetRoomDetails(ciscoSensors);

        return ciscoSensors;
    }

    public async Task SetEnabled(List<DorviLia.Config.Library.Models.DatabaseModels.Config> configs)
    {
        int videoSystemsConfigId = (int)ConfigIds.VideoSystems;
        foreach (var config in configs)
        {
            // The config is reread for every posted entry, so each entry sees the changes saved
            // for the entries before it. A missing or unparsable value returns at once and skips
            // all remaining entries.
            var videoSystemsConfig = await _dbHandler.GetConfig(videoSystemsConfigId);
            if (!videoSystemsConfig.HasValue)
                return;
        
            var jsonVideoSystems = videoSystemsConfig.Value ?? string.Empty;
            var videoSystems = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(jsonVideoSystems);
            if (videoSystems == null)
                return;

            var ciscoSensors = JsonConvert.DeserializeObject<List<CiscoSensorViewModel>>(config.Value);
            if (ciscoSensors == null)
                return;

            var hasChange = false;
            foreach(var sensor in ciscoSensors)
            {
                // Sensors whose VideoSystemId matches no video system are ignored. If several
                // video systems match, only the first one is changed.
                if (videoSystems.Any(v => v.UniqueId == sensor.VideoSystemId))
                {
                    var videoSystem = videoSystems.First(v => v.UniqueId == sensor.VideoSystemId);
                    if (videoSystem.PeopleCountTracking != sensor.Enabled)
                    {
                        videoSystem.PeopleCountTracking = sensor.Enabled;
                        hasChange = true;
                    }
                }
            }
            // The config is saved only when at least one flag differed, so unchanged input causes
            // no database write.
            if (hasChange)
            {
                var updatedConfig = JsonConvert.SerializeObject(videoSystems);
                await _dbHandler.UpdateConfigById(videoSystemsConfigId, updatedConfig);
            }
        }
    }

    private async Task<List<CiscoSensorViewModel>> GetRoomDetails(List<CiscoSensorViewModel> ciscoSensors)
    {
        var roomsConfig = await _dbHandler.GetConfig((int)ConfigIds.Rooms);
        if (!roomsConfig.HasValue)
            return ciscoSensors;
        
        var rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsConfig.Value);
        if(rooms == null)
            return ciscoSensors;

        foreach (var room in rooms)
        {
            // A sensor listed in several rooms ends up with the id and name of the last matching
            // room in list order.
            foreach (var sensor in ciscoSensors.Where(v => room.VideoSytemsIds.Contains(v.VideoSystemId)))
            {
                sensor.RoomId = room.UniqueId;
                sensor.RoomName = room.Name;
            }
        }

        return ciscoSensors;
    }
}
