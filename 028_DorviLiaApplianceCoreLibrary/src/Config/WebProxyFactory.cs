/*
 * Each public method names one kind of outside host by its UseProxy config id and hands it to the
 * private builder. All kinds therefore share one proxy address, port, username and password, and
 * differ only in the flag that switches the proxy on for them. Callers get a fresh WebProxy per
 * call, or null.
 */
using System.Net;

namespace DorviLia.Appliance.Core.Library.Config
{
    /// <summary>
    /// The proxy that the deployed configuration names for each kind of outside host, or null (no
    /// proxy) when that host's UseProxy flag is off or the proxy address or port is empty.
    /// </summary>
    public static class WebProxyFactory
    {
        static WebProxy? CreateWebProxy(ChangedConfigurationSet configurationSet, ConfigIds useProxyFlag)
        {
            // The flag is checked first, so a kind with its proxy off returns before any proxy
            // setting is read.
            if (!configurationSet.GetSingleConfiguration<bool>(useProxyFlag))
                return null;

            string? address = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerAddress);
            string? port = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerPort);
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(port))
                return null;

            var result = new WebProxy(new Uri(address + ":" + port));
            string? username = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerUsername);
            // Credentials are attached only when a username is set; the stored password goes
            // through tryDecrypt before use.
            if (!string.IsNullOrEmpty(username))
            {
                result.Credentials = new NetworkCredential(username,
                    configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerPassword).tryDecrypt());
            }
            // Without a username the proxy carries no credentials of its own.
            return result;
        }

        public static WebProxy? CreateWebProxyForCalendars(ChangedConfigurationSet configurationSet) =>
            CreateWebProxy(configurationSet, ConfigIds.UseProxyCalendarAPIs);

        public static WebProxy? CreateWebProxyForMCUs(ChangedConfigurationSet configurationSet) =>
            CreateWebProxy(configurationSet, ConfigIds.UseProxyMCUGateway);

        public static WebProxy? CreateWebProxyForVideoSystems(ChangedConfigurationSet configurationSet) =>
            CreateWebProxy(configurationSet, ConfigIds.UseProxyVideoSystems);

        public static WebProxy? CreateWebProxyForWebex(ChangedConfigurationSet configurationSet) =>
            CreateWebProxy(configurationSet, ConfigIds.UseProxyForWebexApi);

        public static WebProxy? CreateWebProxyForProvisioning(ChangedConfigurationSet configurationSet) =>
            CreateWebProxy(configurationSet, ConfigIds.UseProxyForPAPI);

        public static WebProxy? CreateWebProxyForUpgradeService(ChangedConfigurationSet configurationSet) =>
            CreateWebProxy(configurationSet, ConfigIds.UseProxyLicenseAndUpgrades);
    }
}
