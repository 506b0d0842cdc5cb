/*
 * Builds a text report for rule development listing the URIs, https URLs and http URLs found in a
 * body. Each group has a heading with one indented item per line and is left out when empty or
 * null, so a body with none of them yields an empty string.
 */
using System;
using System.Linq;
using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public static class RuledevelopmentHelper
    {
        public static string Rulecreationhelpers_getUrlsAndUrisFromString(string body)
        {
            var justAllUris = UriHelper.GetAllUris(body);
            var justAllUrlsHttp = UrlHelper.GetAllUrls(body, UrlFinder.UrlType.Http);
            var justAllUrlsHttps = UrlHelper.GetAllUrls(body, UrlFinder.UrlType.Https);

            // The three-space indent goes before the first item, and crlfHelper2 puts each later
            // item on its own indented line.
            var crlfHelper = $"{"   "}";
            var crlfHelper2 = Environment.NewLine + "   ";
            var output = string.Empty;
            if (justAllUris?.Count > 0)
            {
                // The three trailing line breaks leave blank lines between sections.
                output += "URI's" + Environment.NewLine + crlfHelper + string.Join(crlfHelper2, justAllUris) + Environment.NewLine + Environment.NewLine + Environment.NewLine;
            }
            if (justAllUrlsHttps?.Count > 0)
            {
                output += "URLs (https)" + Environment.NewLine + crlfHelper + string.Join(crlfHelper2, justAllUrlsHttps) + Environment.NewLine + Environment.NewLine + Environment.NewLine;
            }
            if (justAllUrlsHttp?.Count > 0)
            {
                output += "URLs (http)" + Environment.NewLine + crlfHelper + string.Join(crlfHelper2, justAllUrlsHttp) + Environment.NewLine + Environment.NewLine + Environment.NewLine;
            }

            return output;
        }
    }
    
}
