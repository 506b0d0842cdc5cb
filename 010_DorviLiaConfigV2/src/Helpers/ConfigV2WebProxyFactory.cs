/*
 * Builds an optional System.Net.WebProxy for each kind of outbound target by passing the current
 * configuration from the injected reader to the static WebProxyFactory. Nothing is cached: every
 * call fetches the configuration again and builds a new proxy. A non-null proxy has its address
 * logged at debug level. A null proxy is returned to the caller without logging.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Helpers;

public class ConfigV2WebProxyFactory : IConfigV2WebProxyFactory
{
    private readonly IConfigReader _configReader;
    private readonly ILogger<ConfigV2WebProxyFactory> _logger;
    public ConfigV2WebProxyFactory(IConfigReader configReader, ILogger<ConfigV2WebProxyFactory> logger)
    {
        _configReader = configReader;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when WebProxyFactory yields no proxy for calendars; that null passes straight
    /// through.
    /// </summary>
    public System.Net.WebProxy? CreateWebProxyForCalendar()
    {
        var proxy = WebProxyFactory.CreateWebProxyForCalendars(_configReader.GetConfigDirect());

        if (proxy != null)
        {
            this._logger.JalviviaDebug($"Using proxy for calendar: {proxy.Address}");
        }

        return proxy;
    }
    
    /// <summary>
    /// CONNECT traffic uses the provisioning proxy settings, not a separately named CONNECT
    /// setting.
    /// </summary>
    public System.Net.WebProxy? CreateWebProxyForConnect()
    {
        var proxy = WebProxyFactory.CreateWebProxyForProvisioning(_configReader.GetConfigDirect());

        if (proxy != null)
        {
            this._logger.JalviviaDebug($"Using proxy for CONNECT: {proxy.Address}");
        }

        return proxy;
    }
    
    public System.Net.WebProxy? CreateWebProxyForWebex()
    {
        var proxy = WebProxyFactory.CreateWebProxyForWebex(_configReader.GetConfigDirect());

        if (proxy != null)
        {
            this._logger.JalviviaDebug($"Using proxy for Webex API: {proxy.Address}");
        }

        return proxy;
    }
    
    /// <summary>
    /// Devices map to the video systems proxy settings.
    /// </summary>
    public System.Net.WebProxy? CreateWebProxyForDevices()
    {
        var proxy = WebProxyFactory.CreateWebProxyForVideoSystems(_configReader.GetConfigDirect());

        if (proxy != null)
        {
            this._logger.JalviviaDebug($"Using proxy for Video system: {proxy.Address}");
        }

        return proxy;
    }
    
    public System.Net.WebProxy? CreateWebProxyForMCUs()
    {
        var proxy = WebProxyFactory.CreateWebProxyForMCUs(_configReader.GetConfigDirect());

        if (proxy != null)
        {
            this._logger.JalviviaDebug($"Using proxy for MCU: {proxy.Address}");
        }

        return proxy;
    }
    
    /// <summary>
    /// The log label names both license and upgrade traffic, so both share this one proxy.
    /// </summary>
    public System.Net.WebProxy? CreateWebProxyForUpgradeService()
    {
        var proxy = WebProxyFactory.CreateWebProxyForUpgradeService(_configReader.GetConfigDirect());

        if (proxy != null)
        {
            this._logger.JalviviaDebug($"Using proxy for License/Upgrade service: {proxy.Address}");
        }

        return proxy;
    }
}
