/*
 * Builds an optional web proxy from configuration for calendar API calls. It returns null unless
 * the calendar proxy flag is set and both a proxy address and a port are present.
 */
using DorviLia.EndpointLogistics.Models;

namespace DorviLia.EndpointLogistics;

public static class Helpers
{
    private static System.Net.WebProxy? CreateWebProxy(ConfigModel config)
    {
        System.Net.WebProxy? proxy = null;
        if (!string.IsNullOrEmpty(config.ProxyServerAddress) && !string.IsNullOrEmpty(config.ProxyServerPort))
        {
            // The address and port are joined with a colon, so an address with port 8080 becomes
            // address:8080. Credentials are added only when a username is set.
            proxy = new System.Net.WebProxy(new Uri(config.ProxyServerAddress + ":" + config.ProxyServerPort));
            if (!string.IsNullOrEmpty(config.ProxyServerUsername))
                proxy.Credentials = new System.Net.NetworkCredential(config.ProxyServerUsername, config.ProxyServerPassword);
        }

        return proxy;
    }

    public static System.Net.WebProxy? CreateWebProxyForCalendarAPIs(ConfigModel config)
    {
        if (config.UseProxyServerCalendars)
            return CreateWebProxy(config);
        else
            return null;
    }
}
