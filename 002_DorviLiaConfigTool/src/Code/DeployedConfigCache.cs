/*
 * Holds flags read from the deployed configuration set: whether a message bar is configured,
 * whether Keycloak authentication is on, and the Keycloak public key. The constructor loads these
 * values once, and calling Initialise again rereads them from the database.
 */
using Microsoft.AspNetCore.Http.Extensions;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.ViewModels;
using Newtonsoft.Json;

namespace DorviLia.ConfigTool.Code;

public class DeployedConfigCache
{
    private readonly IDbHandler _dbHandler;
    public bool KeyCloakTurnedOn { get; set; }
    public bool HasMessageBar { get; set; }
    public string ConfigKeycloakPublicKey { get; set; } = string.Empty;

    public DeployedConfigCache(IDbHandler dbHandler)
    {
        _dbHandler = dbHandler;
        Initialise();
    }

    public void Initialise()
    {
        // The values are reset first, so a rerun clears anything the deployed config no longer
        // supplies.
        KeyCloakTurnedOn = false;
        ConfigKeycloakPublicKey = string.Empty;
        HasMessageBar = false;
        var friendlyNameConfig = _dbHandler.GetDeployedConfigurationSetConfig(ConfigIds.FriendlyNames);
        if (friendlyNameConfig is not null && friendlyNameConfig.HasValue)
        {
            var names = JsonConvert.DeserializeObject<List<IdAndName>>(friendlyNameConfig.Value);
            if (names is not null)
            {
                var messageBarConfig =
                    names.FirstOrDefault(k => k.Id == AdvancedConfigNameHelper.Suite.SuiteMessageBar);
                // The message bar counts as present only when the friendly names contain the
                // SuiteMessageBar id with a non-empty name.
                if (messageBarConfig is not null && !String.IsNullOrEmpty(messageBarConfig.Name))
                {
                    HasMessageBar = true;
                }
            }
        }
        
        var authConfig = _dbHandler.GetDeployedConfigurationSetConfig(ConfigIds.AuthType);
        if (authConfig.HasValue)
        {
            var authType = JsonConvert.DeserializeObject<AuthTypeInformation>(authConfig.Value);
            // The public key is taken only when Keycloak is on; otherwise it stays an empty
            // string.
            if (authType is not null && authType.KeycloakOn)
            {
                KeyCloakTurnedOn = true;
                ConfigKeycloakPublicKey = authType.PublicKey;
            }
        }
    }
}
