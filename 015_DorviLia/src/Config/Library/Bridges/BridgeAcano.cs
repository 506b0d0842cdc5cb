/*
 * Talks to a call bridge's XML REST API through the shared HTTP helpers of BridgeBase. ApiTest
 * checks that the coSpaces listing answers. DiscoverNodes lists the call bridges and then fetches
 * each bridge's details with a separate GET. Every request blocks on the async ExecuteGET, and an
 * empty string from it is read as failure.
 */
using System.Xml.Linq;
using System.Net;
using System.Net.Http.Headers;

namespace DorviLia.Config.Library.Bridges
{
    public class BridgeAcano : BridgeBase
    {
        /// <summary>
        /// Placeholders: 0 is the API base without a trailing slash, 1 the offset, 2 the limit, 3
        /// the filter.
        /// </summary>
        string allCoSpacesAddress = "{0}/api/v1/cospaces?offset={1}&limit={2}&filter={3}";

        string callBridgesAddress = "{0}/api/v1/callbridges";
        string callBridgesDetailsAddress = "{0}/api/v1/callbridges/{1}";
        
        public BridgeAcano(string ApiBase, string Username, string Password,WebProxy Proxy, Microsoft.Extensions.Logging.ILogger logger)
            :base(ApiBase, Username, Password, Proxy, logger)
        { }

        public bool ApiTest()
        {
            string url = allCoSpacesAddress; 
            url = string.Format(url, apiBase,  0, 0, "zzzzzzz");
            url = string.Format(url, apiBase);

            // Passes only if the body holds a coSpaces start tag; a failed request yields an empty
            // string, so the method returns false.
            String response = ExecuteGET(url).GetAwaiter().GetResult();
            if (String.IsNullOrEmpty(response) || !response.Contains("<coSpaces"))
            {
                return false;
            }

            return true; 

        }

        public List<CMSNode> DiscoverNodes()
        {
            string url = string.Format(callBridgesAddress, apiBase);
            string response = ExecuteGET(url).Result;

            if(string.IsNullOrEmpty(response))
            {
                return new List<CMSNode>();
            }
            
            XDocument doc = XDocument.Parse(response);
             
            // A missing total attribute counts as 0, which gives an empty list; a non-numeric
            // value makes int.Parse throw.
            var total = int.Parse((doc.Root?.Attribute("total")?.Value) ?? "0");
            if(total == 0)
            {
                return new List<CMSNode>();
            }                        
            
            var activecallbridges = new List<CMSNode>();

            var callBridges = doc.Descendants("callBridge");
            foreach (XElement callBridge in callBridges)
            {
                var id = callBridge.Attribute("id")?.Value;
                if(!String.IsNullOrEmpty(id))
                {
                    // Makes one extra request per listed bridge, so three ids mean four GETs in
                    // all.
                    activecallbridges.Add(GetCallBridgeDetails(id!));
                }
            }

            return activecallbridges;
        }

        public CMSNode GetCallBridgeDetails(string id)
        {
            string url = string.Format(callBridgesDetailsAddress, apiBase, id);
            string response = ExecuteGET(url).Result;
            XDocument doc = XDocument.Parse(response);

            // A missing name or address element leaves that property null instead of failing.
            var name = doc.Root?.Element("name")?.Value;
            var address = doc.Root?.Element("address")?.Value;
            return new CMSNode() { Name = name, Address = address };

        }

    }

    public class CMSNode
    {
        public string? Name { get; set; }
        public string? Address { get; set; }
    }
}
