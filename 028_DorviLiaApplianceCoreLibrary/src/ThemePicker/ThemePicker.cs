/*
 * Runs an image search through the Google Custom Search API and returns the links of the top hits;
 * EmailAndTenantID is a plain pair of strings with no behavior here. The API key and search engine
 * ID are read from environment variables once at construction, so later changes are not seen, and
 * a missing variable leaves the field null.
 */
using Google.Apis.CustomSearchAPI.v1;
using Google.Apis.Services;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.ThemePicker
{
    public class EmailAndTenantID
    {
        public string Email { get; set; }
        public string TenantID { get; set; }
    }
    public class GoogleSearchLogo : IGoogleSearchLogo
    {
        private string searchKey;
        private string searchEngineID;

        public GoogleSearchLogo(IConfiguration config)
        {
            searchKey = Environment.GetEnvironmentVariable("GOOGLE_SEARCH_API_KEY");
            searchEngineID = Environment.GetEnvironmentVariable("GOOGLE_SEARCH_ENGINE_ID");
        }

        public async Task<List<string>> SearchLogo(string query)
        {
            // A new service is built on every call; nothing is kept between searches.
            var svc = new CustomSearchAPIService(new BaseClientService.Initializer()
            {
                ApplicationName = "Discovery Sample",
                ApiKey = searchKey
            });

            var listRequest = svc.Cse.List();
            listRequest.Q = query;
            listRequest.Cx = searchEngineID;
            listRequest.SearchType = CseResource.ListRequest.SearchTypeEnum.Image;
            // At most three results are requested, so the returned list holds zero to three links.
            listRequest.Num = 3;

            var result = await listRequest.ExecuteAsync();

            List<string> images = new List<string>();
            // Items can be null when the response carries no results; the check turns that into an
            // empty list.
            if (result.Items is not null)
            {
                images.AddRange(result.Items.Select(x => x.Link));
            }

            return images;
        }
    }
}
