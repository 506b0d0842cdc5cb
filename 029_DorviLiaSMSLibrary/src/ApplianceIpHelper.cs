using DorviLia.Appliance.Core.Library.Network;

namespace DorviLia.SMS.Library
{
    public static class ApplianceIpHelper
    {
        /// <summary>
        /// Gets the appliance IP address, wrapping IPv6 addresses in brackets if needed.
        /// </summary>
        /// <param name="ipAddress">The IP address to process. If null or empty, the current host IP will be used.</param>
        /// <returns>A string containing a valid appliance IP.</returns>
        public static string GetApplianceIP(string? ipAddress)
        {
            // Check if ipAddress param is valid
            if (string.IsNullOrEmpty(ipAddress))
            {
                // An empty argument falls back to this host's own address. If that lookup also
                // yields nothing, fail rather than return an empty host.
                var myIp = NetworkHelper.GetMyIpAddress();
                if (string.IsNullOrEmpty(myIp))
                    throw new Exception($"Invalid ip address {myIp}");

                ipAddress = myIp;
            }

            // Wrap IPv6 address in []
            return NetworkHelper.WrapIPv6Address(ipAddress);
        }
    }
}
