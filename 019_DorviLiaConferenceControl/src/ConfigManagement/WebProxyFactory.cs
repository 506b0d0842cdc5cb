/*
 * Builds an optional WebProxy from configuration. The Webex method returns null unless Webex
 * proxying is enabled. Credentials are attached only when a username is set.
 */
using System.Net;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.ConfigManagement;
using Config = DorviLia.ConferenceControl.Models.Config.Config;

public class WebProxyFactory
{
    private static WebProxy CreateWebProxy(Config config)
    {
        WebProxy webProxy = new WebProxy(new Uri(config.ProxyServerAddress + ":" + config.ProxyServerPort));
        if (!string.IsNullOrEmpty(config.ProxyServerUsername))
        {
            webProxy.Credentials = new NetworkCredential(config.ProxyServerUsername, EncryptionHelper.tryDecrypt(config.ProxyServerPassword));
        }

        return webProxy;
    }

    public static WebProxy? CreateWebProxyForWebex(Config config)
    {
        if (config.UseProxyForWebex)
        {
            return CreateWebProxy(config);
        }

        return null;
    }
}
