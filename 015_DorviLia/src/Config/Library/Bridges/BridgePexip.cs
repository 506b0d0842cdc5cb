/*
 * Reads a management API over JSON. ApiTest checks that the licence endpoint returns a body.
 * GetLocations walks the paged system location list, following each page's meta.next link until
 * none is left, and gathers the name and id pairs into one response object. Requests go through
 * BridgeBase.ExecuteGET and block on its result.
 */
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Config.Library.Models.Pexip;
using DorviLia.Core.Library.Log;
using System.Net;

namespace DorviLia.Config.Library.Bridges
{
    public class BridgePexip : BridgeBase
    {

        private string licenceAddress = "{0}/api/admin/configuration/v1/licence/";

        private string systemLocationAddress = "{0}/api/admin/configuration/v1/system_location/?limit=25";

        /// <summary>
        /// Ends the paging loop in GetLocations once a page has no next link or a request fails.
        /// </summary>
        bool responseFinished = false;

        public BridgePexip(string ApiBase, string Username, string Password, WebProxy Proxy, Microsoft.Extensions.Logging.ILogger logger)
            :base(ApiBase, Username, Password, Proxy, logger)
        { }

        public PexipSystemLocationResponse GetLocations()
        {
            PexipSystemLocationResponse resp = new PexipSystemLocationResponse();
            bool needsNext = false;

            SystemLocationDTO response = new SystemLocationDTO();
            string url = "";
            
            while (responseFinished == false)
            {                
                if(needsNext == true)
                {
                    // The next link is appended straight to the API base with no separator, so it
                    // must be a path starting with '/'.
                    url = string.Format("{0}" + response.meta.next?.ToString(), apiBase);                    
                }
                else
                {
                    url = string.Format(systemLocationAddress, apiBase);
                }

                string responseString = ExecuteGET(url).Result;

                if (String.IsNullOrEmpty(responseString))
                {
                    // A failed page sets Success to false but keeps the locations already gathered
                    // from earlier pages.
                    resp.Success = false;
                    responseFinished = true;
                }
                else
                {
                    resp.Success = true;
                    response = Newtonsoft.Json.JsonConvert.DeserializeObject<SystemLocationDTO>(responseString);

                    foreach (var loc in response.objects)
                    {
                        resp.PexipSystemLocations.Add(new PexipSystemLocation()
                        {
                            Name = loc.name,
                            Id = loc.id
                        });
                    }

                    if (response.meta.next == null)
                    {
                        responseFinished = true;
                    }
                    else
                    {
                        needsNext = true;
                    }
                }
            }

            return resp;
        }

        public bool ApiTest()
        {
            string url = string.Format(licenceAddress, apiBase);
            string response = ExecuteGET(url).Result;
            // Any non-empty body counts as success; its content is not inspected.
            if(String.IsNullOrEmpty(response))
            {
                return false;
            }

            return true;
        }
        
    }
}
