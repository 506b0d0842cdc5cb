/*
 * Returns Cisco sensor view models to authenticated callers by handing both database handlers to a
 * CiscoSensorHelper and returning its result unchanged.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Config.Library.DB;
using DorviLia.ConfigTool.Code;
using DorviLia.ConfigTool.Models;

namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class SensorsController : ControllerBase
    {
        private readonly IDbHandler _dbHandler;
        private readonly ICoreDbHandler _coreDbHandler;

        public SensorsController(IDbHandler dbHandler, ICoreDbHandler coreDbHandler)
        {
            _dbHandler = dbHandler;
            _coreDbHandler = coreDbHandler;
        }

        [HttpGet("getCiscoSensors")]
        public async Task<List<CiscoSensorViewModel>> GetCiscoSensors()
        {
            // A new helper is built per request from the two injected handlers, so nothing is kept
            // between calls.
            var csh = new CiscoSensorHelper(_dbHandler, _coreDbHandler);
            var sensors = await csh.GetCiscoSensors();

            return sensors;
        }
    }
}
