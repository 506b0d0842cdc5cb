/*
 * Checks that a provisioning API answers by fetching its DNS server settings and requiring the
 * text DefaultDNSServers in the body. A failed request gives an empty string, so the method
 * returns false.
 */
using System.Xml.Linq;
using System.Net;
using System.Net.Http.Headers;

namespace DorviLia.Config.Library.Bridges
{
    public class BridgeVCS : BridgeBase
    {
        string dnsUrl = "/api/provisioning/common/dns/dnsserver"; 
        public BridgeVCS(string ApiBase, string Username, string Password, WebProxy Proxy, Microsoft.Extensions.Logging.ILogger logger)
            :base(ApiBase, Username, Password, Proxy, logger)
        { }


        public bool ApiTest()
        {
            string url = apiBase + dnsUrl; 

            String response = ExecuteGET(url).Result;
            if (String.IsNullOrEmpty(response) || !response.Contains("DefaultDNSServers"))
            {
                return false;
            }

            return true;

        }
        
    }
}
