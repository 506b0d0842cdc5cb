/*
 * Merges DHCP-learned IP records from the core database into video system lists held as JSON
 * config. It also clears those records when a submitted config changes a tracked system. The
 * string overload deserializes, delegates to the list overload and re-serializes. ClearDhcpIfNewIP
 * compares the submitted JSON with stored config 1066, after enriching the stored copy through the
 * same list overload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.DB;
using DorviLia.ConfigTool.Models;

namespace DorviLia.ConfigTool.Code
{
    public class VideoSystemHelper
    {
        private readonly IDbHandler _dbHandler;
        private readonly ICoreDbHandler _coreDbHandler;

        public VideoSystemHelper(IDbHandler dbHandler, ICoreDbHandler coreDbHandler)
        {
            _dbHandler = dbHandler;
            _coreDbHandler = coreDbHandler;
        }

        public string GetLatestVideoSystemIPs(string configValue)
        {
            // An empty value, or a JSON empty string made of two quote characters, means no video
            // systems. Either gives an empty result rather than a serialized empty list.
            if (string.IsNullOrEmpty(configValue) || configValue == "\"\"")
            {
                return string.Empty;
            }

            var videosystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(configValue);
            if (videosystems == null)
            {
                return string.Empty;
            }

            videosystems = GetLatestVideoSystemIPs(videosystems);

            return JsonConvert.SerializeObject(videosystems);
        }

        public List<VideoSystemVM> GetLatestVideoSystemIPs(List<VideoSystemVM> videosystems) 
        {
            var videosystemips = _coreDbHandler.GetVideoSystemIps();

            foreach (var videosystem in videosystems)
            {
                if (videosystem.DhcpTracking && videosystemips.Any(i => i.VideoSystemId == videosystem.UniqueId))
                {
                    videosystem.DhcpIp = videosystemips.First(i => i.VideoSystemId == videosystem.UniqueId);
                    videosystem.DhcpIp.Protocol = videosystem.IPAddress.ToLower().StartsWith("https://") ? "https://" : "http://";
                }
                else
                {
                    videosystem.DhcpIp = new VideoSystemIp();
                }
            }

            return videosystems;
        }

        public async Task ClearDhcpIfNewIP( string configValue) 
        {
            if (string.IsNullOrEmpty(configValue) || configValue == "\"\"")
            {
                return;
            }

            // Stored config 1066 is the baseline. With nothing stored, there is nothing to compare
            // against.
            var currentConfig = await _dbHandler.GetConfig(1066);
            if (!currentConfig.HasValue)
            {
                return;
            }

            var latestVideoSystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(currentConfig.Value);
            if (latestVideoSystems == null)
            {
                return;
            }

            latestVideoSystems = GetLatestVideoSystemIPs(latestVideoSystems);

            var newVideoSystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(configValue);
            if (newVideoSystems == null)
            {
                return;
            }

            // Only systems that track DHCP in the new config and also exist in the stored one are
            // checked. A record is cleared when the address changed, or when the stored copy had a
            // learned IP that the submitted copy leaves empty. Both conditions can clear the same
            // record twice.
            foreach (var videosystem in newVideoSystems.Where(v => v.DhcpTracking))
            {
                if (latestVideoSystems.Any(v => v.UniqueId == videosystem.UniqueId))
                {
                    var prevVideoSys = latestVideoSystems.First(v => v.UniqueId == videosystem.UniqueId);

                    if (prevVideoSys.IPAddress != videosystem.IPAddress)
                    {
                        // If IP address we are tracking changes, clear out DhcpTracking records
                        _coreDbHandler.ClearVideoSystemIp(videosystem.UniqueId);
                    }
                    
                    if (!string.IsNullOrEmpty(prevVideoSys.DhcpIp.IpAddress) && videosystem.DhcpIp is not null && string.IsNullOrEmpty(videosystem.DhcpIp.IpAddress))
                    {
                        _coreDbHandler.ClearVideoSystemIp(videosystem.UniqueId);
                    }
                }
            }
            
        }
    }
}
