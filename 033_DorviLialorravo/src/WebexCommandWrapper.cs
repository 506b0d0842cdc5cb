/*
 * Holds a WebexCommands instance that is created only when the WebexConnection config is enabled
 * and has a client ID, a client secret and a refresh token; otherwise the public webexCommands
 * field stays null. The stored secret goes through tryDecrypt before use. ResetAccessToken
 * rebuilds the instance from the current config and replaces the field, so callers must read the
 * field again rather than keep an old reference.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Integrations;
using DorviLia.lorravo.ConfigManagement;

namespace DorviLia.lorravo;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class WebexCommandWrapper
{
    private readonly IDbConnectionFactory dbConnectionFactory;
    Config Config;
    private readonly IEndpointConfigInformation _webexEndpointInformation;
    public WebexCommands webexCommands;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILoggerFactory _loggerFactory;

    public WebexCommandWrapper(IConfig<Config> config, IDbConnectionFactory dbConnectionFactory,
        IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory)
    {
        Config = (Config)config;
        this.dbConnectionFactory = dbConnectionFactory;
        _webexEndpointInformation = webexEndpointInformation;
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
        if (!IsWebexAvailable)
        {
            return;
        }
        else
        {
            SetUpWebexCommand();
        }
    }

    private bool IsWebexAvailable
    {
        get
        {
            // Evaluated on each access, so ResetAccessToken checks the config values as they are
            // at the time of the call.
            return Config.WebexConnection.Enabled &&
                   !String.IsNullOrEmpty(Config.WebexConnection.webexClientId) &&
                   !String.IsNullOrEmpty(Config.WebexConnection.webexClientSecret) &&
                   !String.IsNullOrEmpty(Config.WebexConnection.refreshToken);
        }
    }
    
    public void ResetAccessToken()
    {
        if (!IsWebexAvailable)
        {
            return;
        }
        SetUpWebexCommand();
    }

    private void SetUpWebexCommand()
    {
        var secret = Appliance.Core.Library.EncryptionHelper.tryDecrypt(Config.WebexConnection.webexClientSecret);
        webexCommands = new WebexCommands(dbConnectionFactory, _webexEndpointInformation, _httpClientFactory,
            Config.WebexConnection.webexClientId, secret, Config.WebexConnection.refreshToken,
            Config.UseFedRampWebex, _loggerFactory.CreateLogger<WebexCommands>());
    }
}
