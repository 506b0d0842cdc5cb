/*
 * Picks the host for the SIP contact header: the machine's IP address by default, or when
 * OVERRIDE_SIP_CONTACT_HEADER is true, the SIP_DOMAIN value, falling back to the hostname.
 */
using DorviLia.Appliance.Core.Library.Network;
using System;
using DorviLia.Core.Library;

namespace DorviLia.FC.GatewayLauncher.Helpers
{
    public class GatewayHelper
    {

        public static string GetSipContactHost() {

            string sipHost = NetworkHelper.GetMyIpAddress();
            bool override_sip_contact_header = EnvironmentVariable.GetBool("OVERRIDE_SIP_CONTACT_HEADER", false);
            if (override_sip_contact_header)
            {
                sipHost = NetworkHelper.GetHostname();
                string domain = System.Environment.GetEnvironmentVariable("SIP_DOMAIN");
                // A blank or unset SIP_DOMAIN keeps the hostname rather than yielding an empty
                // host.
                if (!string.IsNullOrWhiteSpace(domain)) {
                    sipHost = domain;
                }
            }
            return sipHost;
        }
    }
}
