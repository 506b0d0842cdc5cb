/*
 * Answers whether an unbooking policy is still referenced by any room, by reading the rooms
 * configuration JSON and scanning it for the policy id.
 */
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Config.Library.DB;

namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class PolicyController : ControllerBase
    {
        private readonly IDbHandler _dbHandler;

        public PolicyController( IDbHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        [HttpGet("IsUnbookingPolicyInUse")]
        public async Task<bool> IsUnbookingPolicyInUse(string uniqueId)
        {
            var roomSettings = await _dbHandler.GetConfig((int) Appliance.Core.Library.Config.ConfigIds.RoomsConfig);
            // With no rooms configuration stored, nothing can reference the policy, so it reports
            // not in use.
            if (roomSettings == null || !roomSettings.HasValue)
                return false;

            var rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomSettings.Value);

            // The match on SotDebookingPolicyId is an exact, case-sensitive string comparison;
            // JSON that deserializes to null also gives false.
            return rooms != null && rooms.Any(r => r.SotDebookingPolicyId == uniqueId );
        }
    }
}
