/*
 * Builds System.Net.WebProxy objects from the ConfigModel proxy settings, one method each for
 * calendars, the cloud and Webex. Each method checks its own flag and returns null when that flag
 * is off. All three go through CreateWebProxy, so they share the same address, port and
 * credentials.
 */
using System.Net;
using DorviLia.Appliance.Core.Library;
using DorviLia.EndpointLogistics.Models;

namespace DorviLia.EndpointLogistics.Config
{
    public class WebProxyFactory
    {
        internal static WebProxy CreateWebProxy(ConfigModel config)
        {
            var result = new WebProxy(new Uri(config.ProxyServerAddress + ":" + config.ProxyServerPort));

            // Credentials are attached only when a username is set; otherwise the proxy is used
            // without authentication and the password is not read.
            if (!string.IsNullOrEmpty(config.ProxyServerUsername))
            {
                result.Credentials = new NetworkCredential(config.ProxyServerUsername,
                    EncryptionHelper.tryDecrypt(config.ProxyServerPassword));
            }

            return result;
        }

        public static WebProxy CreateWebProxyForCalendars(ConfigModel config)
        {
            if (config.UseProxyServerCalendars)
            {
                return CreateWebProxy(config);
            }

            return null;
        }
        
        public static WebProxy CreateWebProxyForSynergyCloud(ConfigModel config)
        {
            if (config.UseProxyForSynergyCloud)
            {
                return CreateWebProxy(config);
            }

            return null;
        }

    public static WebProxy CreateWebProxyForWebex(ConfigModel config)
    {
        if (config.UseProxyForWebex)
        {
            return CreateWebProxy(config);
        }

        return null;
    }
}
}
