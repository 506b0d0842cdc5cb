using System.Collections.Generic;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers
{
    public static class BubbaProxyConfHelper
    {
        /// <summary>
        /// This is the main bubba/kamailio cert location
        /// </summary>
        private static readonly string _certificateDirectoryPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "certs", "sip_proxy_cert");

        public static string GetCertificateDirectoryPath()
        {
            return _certificateDirectoryPath;
        }

        public static (List<string> domains, List<string> transports) GetSipDomainsAndTransportLinesForBubbaProxyConfig(
            string fqdn,
            string nicInternalIpv4Address,
            string nicExternalIpv4Address,
            string natAddressForExternalNic,
            string sipDomain,
            string hostname,
            bool useCerts = true)
        {
            //Always hostname, internal ip and sipdomain always..
            var RecordRouteUri = nicInternalIpv4Address;
            var Interface = $"{nicInternalIpv4Address}"; //Default bind the interface to the internal nic
            List<string> allowedDomains = new List<string> { hostname, nicInternalIpv4Address, sipDomain };

            if (!string.IsNullOrWhiteSpace(nicExternalIpv4Address))
            {
                allowedDomains.AddIfNotContains(nicExternalIpv4Address);
                Interface = $"{nicExternalIpv4Address}";
            }

            if (!string.IsNullOrWhiteSpace(natAddressForExternalNic))
            {
                allowedDomains.AddIfNotContains(natAddressForExternalNic);
                RecordRouteUri = natAddressForExternalNic;
            }

            // This is checked last so an fqdn overrides a NAT address for the record route.
            if (!string.IsNullOrWhiteSpace(fqdn))
            {
                allowedDomains.AddIfNotContains(fqdn);
                RecordRouteUri = fqdn;
            }

            //Always want the first rule to be on the assigned nic on port 5060
            List<string> transportlist = new List<string>
            {
                $"Transport1Interface = {Interface}:5060",
                $"Transport1Type = TCP",
                $"Transport1RecordRouteUri = sip:{RecordRouteUri};transport=TCP",
                "",
            };

            //We only need the certs if we use any external ip/fqdn:
            //Either we have an assigned nat-address, we have an external ip address and no nat-address
            //Still have a fqdn, its different from RecordRouteUri, use it
            string cert = Path.Combine(_certificateDirectoryPath, "cert.pem");
            string key = Path.Combine(_certificateDirectoryPath, "key.pem");
            string dhparam = Path.Combine(_certificateDirectoryPath, "dhparam.pem");
            // With no external IP, NAT address or fqdn, both values are the internal IP and no TLS
            // transport is written. useCerts false suppresses it in every case.
            if (useCerts && Interface != RecordRouteUri)
            {
                // The DH params line is written once, before the Transport2 entries that use TLS.
                transportlist.Add($"TlsDHParamsFilename = {dhparam}");

                transportlist.Add($"Transport2Interface = {Interface}:5061");
                transportlist.Add($"Transport2Type = TLS"); //Always tls for sip interface, can't do TCP, that would leak secrets immaine
                transportlist.Add($"Transport2TlsDomain = {sipDomain}");
                transportlist.Add($"Transport2TlsCertificate = {cert}");
                transportlist.Add($"Transport2TlsPrivateKey = {key}");
                transportlist.Add($"Transport2TlsClientVerification = None");
                transportlist.Add($"Transport2RecordRouteUri = sip:{RecordRouteUri};transport=TLS");
                transportlist.Add($"");
            }

            /*
            //If the external ip was different from the fqdn, we want to add the internal lan ip on TCP regardless for redundancy
            //external firewall's been know to drop external on holidays...............
            */
            if (Interface == nicExternalIpv4Address)
            {
                // This runs only when the interface is bound to the external IP. It keeps a TCP
                // listener on the internal IP at port 5060 next to the external ones.
                transportlist.Add($"Transport3Interface = {nicInternalIpv4Address}:5060");
                transportlist.Add($"Transport3Type = TCP");
                transportlist.Add($"Transport3RecordRouteUri = sip:{nicInternalIpv4Address};transport=TCP");
                // The empty entries separate the transport blocks in the written file.
                transportlist.Add($"");
            }

            return (allowedDomains, transportlist);
        }
    }
}
