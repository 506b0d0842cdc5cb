/*
 * Builds System.Net.WebProxy objects from the proxy settings, with one public method for each kind
 * of outside host. Each method checks its own settings flag and either calls the shared private
 * builder or returns null. Every call builds a new WebProxy, so callers never share one instance.
 */
using System;
using System.Net;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// The proxy that the settings name for each kind of outside host, or null (no proxy) when that
    /// host's flag is off.
    /// </summary>
    public static class WebProxyFactory
    {
        static WebProxy CreateWebProxy(ApplicationSettings settings)
        {
            // The address and port are joined with a colon and parsed as a Uri. If the joined text
            // is not a valid absolute URI, the Uri constructor throws here, before any request is
            // made.
            var result = new WebProxy(new Uri(settings.ProxyServerAddress + ":" + settings.ProxyServerPort));
            // Credentials are attached only when a username is set. With an empty or null
            // username, the proxy carries no credentials, and the password setting is never read.
            if (!string.IsNullOrEmpty(settings.ProxyServerUsername))
            {
                result.Credentials = new NetworkCredential(settings.ProxyServerUsername,
                    EncryptionHelper.tryDecrypt(settings.ProxyServerPassword));
            }
            return result;
        }

        public static WebProxy CreateWebProxyForCalendars(ApplicationSettings settings)
        {
            return settings.ProxyServerConnectExchange ? CreateWebProxy(settings) : null;
        }

        public static WebProxy CreateWebProxyForMCUs(ApplicationSettings settings)
        {
            return settings.ProxyServerConnectMCU ? CreateWebProxy(settings) : null;
        }

        public static WebProxy CreateWebProxyForVideoSystems(ApplicationSettings settings)
        {
            return settings.ProxyServerConnectVideoSystems ? CreateWebProxy(settings) : null;
        }

        public static WebProxy CreateWebProxyForWebex(ApplicationSettings settings)
        {
            return settings.ProxyServerWebex ? CreateWebProxy(settings) : null;
        }

        public static WebProxy CreateWebProxyForProvisioning(ApplicationSettings settings)
        {
            return settings.ProxyServerConnectProvisioning ? CreateWebProxy(settings) : null;
        }
    }
}
