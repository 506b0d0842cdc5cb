/*
 * Records the proxy server address, port and credentials together with six flags choosing which
 * traffic uses the proxy: calendar, Connect, on-premises devices, MCU, licensing and upgrades, and
 * Webex. Strings fall back to empty; a null config gives null strings and all flags false.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_NetworkProxyConfig
    {
        public readonly string ServerAddress;
        /// <summary>
        /// The port is a string copied without parsing, so a non-numeric value is carried through
        /// unchanged.
        /// </summary>
        public readonly string ServerPort;
        public readonly string ServerUsername;
        public readonly string ServerPassword;
        public readonly bool UseForCalendarApi;
        public readonly bool UseForConnectApi;
        public readonly bool UseForOnPremDevices;
        public readonly bool UseForMcu;
        public readonly bool UseForLicenseAndUpgrades;
        public readonly bool UseForWebexApi;

        public Hash_NetworkProxyConfig(NetworkProxyConfig obj)
        {
            // Defaults come first because every struct field must be assigned before the
            // constructor may return on a null config.
            ServerAddress = default;
            ServerPort = default;
            ServerUsername = default; 
            ServerPassword = default;
            UseForCalendarApi = default;
            UseForConnectApi = default; 
            UseForOnPremDevices = default;
            UseForMcu = default;
            UseForLicenseAndUpgrades = default;
            UseForWebexApi = default; 
            if (obj == null)
                return;
            
                ServerAddress = obj.ServerAddress ?? string.Empty;
                ServerPort = obj.ServerPort ?? string.Empty;
                ServerUsername = obj.ServerUsername ?? string.Empty;
                ServerPassword = obj.ServerPassword ?? string.Empty;
                UseForCalendarApi = obj.UseForCalendarApi;
                UseForConnectApi = obj.UseForConnectApi;
                UseForOnPremDevices = obj.UseForOnPremDevices;
                UseForMcu = obj.UseForMcu;
                UseForLicenseAndUpgrades = obj.UseForLicenseAndUpgrades;
                UseForWebexApi = obj.UseForWebexApi;
        }
        
    }
}
