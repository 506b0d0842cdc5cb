/*
 * Exposes, without authentication, the data a client needs before signing in: registered
 * applications, the deployed Keycloak settings, STIG mode, the EULA and license text, and whether
 * a message bar is shown. Each action is a direct read from the database handler, a helper or the
 * deployed config cache, and the result is returned without reshaping.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.ConfigTool.Code;
using DorviLia.Core.Library.Log;

namespace DorviLia.ConfigTool.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class PublicController : ControllerBase
    {
        private readonly IDbHandler _dbHandler;
        private readonly DeployedConfigCache _deployedConfigCache;

        public PublicController(IDbHandler dbHandler, DeployedConfigCache deployedConfigCache)
        {
            _dbHandler = dbHandler;
            _deployedConfigCache = deployedConfigCache;
        }

        [HttpGet("application")]
        public async Task<List<Application>> GetApplications()
        {
            var applications = await _dbHandler.GetAllApplications();
            return applications;
        }

        [HttpGet("GetKeyCloakInfo")]
        public Config.Library.Models.DatabaseModels.Config? GetKeyCloakInfo()
        {
            // Returns the whole deployed config record, or null when none is deployed.
            return _dbHandler.GetDeployedConfigurationSetConfig(ConfigIds.KeycloakInfo);    
        }

        [HttpGet("GetIsStigModeEnabled")]
        public bool GetIsStigModeEnabled()
        {
            return new StigHelper().IsStigModeEnabled();
        }

        [HttpGet("GetEula")]
        public async Task<string> GetEula()
        {
            var eula = await _dbHandler.GetConfig(ConfigIds.EULA);
            // Only the stored text is returned, not the config record around it.
            return eula.Value;
        }

        [HttpGet("GetLicense")]
        public async Task<string> GetLicense()
        {
            var licenseDetails = await _dbHandler.GetConfig(ConfigIds.License);
            return licenseDetails.Value;
        }

        [HttpGet("GetHasMessageBar")]
        public bool GetHasMessageBar()
        {
            // Read from the injected DeployedConfigCache instead of querying the database.
            return _deployedConfigCache.HasMessageBar;
        }
    }
}
