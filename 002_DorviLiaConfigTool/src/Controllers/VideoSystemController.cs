/*
 * Collects the distinct location names configured on Pexip conferencing connections, reading the
 * conferencing system config string and parsing it with ConnectionsHelper.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Utils;
using ConnectionsHelper = DorviLia.Config.Library.Utils.ConnectionsHelper;

namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class VideoSystemController : ControllerBase
    {
        private readonly IDbHandler _dbHandler;

        public VideoSystemController(IDbHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        /// <summary>
        /// Returns all the values used for Location configs on Pexip Conferencing systems
        /// </summary>
        [HttpGet("getallpexiplocations")]
        public async Task<List<string>> GetAllPexipLocations()
        {
            List<string> locations = new List<string>();

            var dbConnections = await _dbHandler.GetConfigValue((int) ConfigIds.ConferencingSystemConfig);
            // A null or empty config gives an empty list rather than an error.
            if (string.IsNullOrEmpty(dbConnections))
            {
                return locations;
            }

            var connections = ConnectionsHelper.GetConnections(dbConnections);
           
            // Only connections of type Pexconf contribute locations; all others are skipped.
            foreach (MCU mcu in connections.Where(m => m.ConnectionType ==ConnectionType.Pexconf))
            {
                foreach (var location in mcu.locations)
                {
                    // Duplicates are dropped by a linear search, keeping first-seen order: MCU A
                    // with [X, Y] and MCU B with [Y, Z] give [X, Y, Z]. The match is
                    // case-sensitive.
                    if (locations.Any(l => l == location) == false)
                        locations.Add(location);
                }
            }
            return locations;
        }
    }
}
