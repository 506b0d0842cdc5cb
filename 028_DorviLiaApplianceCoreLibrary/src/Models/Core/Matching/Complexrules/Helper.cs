/*
 * Static shortcuts that pull URLs and URIs out of a match's text through UrlHelper and UriHelper.
 * Each TakeOut method reads match.InnercontentUsedWhenMatching when it is not null and otherwise
 * falls back to input.AppointmentBody, so an empty but non-null inner content is still used. The
 * methods differ only in whether they return container objects or plain strings and in the URL
 * type they ask for. GetDebuginfo builds a plain-text dump of a content string for inspection.
 */
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

public static class Helper
{
    /// <summary>
    /// The output is three newline-joined blocks in the order URIs, https URLs, http URLs,
    /// separated by lines of 50 dashes; an empty block still leaves its separator and trailing
    /// newline.
    /// </summary>
    public static string GetDebuginfo(string content)
    {
        var httpsUrls = UrlHelper.GetAllUrls(content, UrlFinder.UrlType.Https);
        var httpUrls = UrlHelper.GetAllUrls(content, UrlFinder.UrlType.Http);
        List<string> uris = UriHelper.GetAllUris(content);

        return string.Join(Environment.NewLine, uris) + Environment.NewLine + new string('-', 50) +
               Environment.NewLine + string.Join(Environment.NewLine, httpsUrls) + Environment.NewLine +
               new string('-', 50) + Environment.NewLine +
               string.Join(Environment.NewLine, httpUrls) + Environment.NewLine;
    }

    /// <summary>
    /// No URL type is passed, so the default of GetAllUrls_complex decides which URLs come back;
    /// the logger is passed through.
    /// </summary>
    public static List<UrlHelper.UrlContainerClass> TakeOutAllHttpsUrls(MatchingresultItem match, Matchinginput input,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        if (match.InnercontentUsedWhenMatching != null)
            return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls_complex(
                match.InnercontentUsedWhenMatching, logger);

        return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls_complex(input.AppointmentBody, logger);
    }

    /// <summary>
    /// Same source choice as above, asking explicitly for http URLs.
    /// </summary>
    public static List<UrlHelper.UrlContainerClass> TakeOutAllHttpUrls(MatchingresultItem match, Matchinginput input,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        if (match.InnercontentUsedWhenMatching != null)
            return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls_complex(
                match.InnercontentUsedWhenMatching, logger, UrlFinder.UrlType.Http);

        return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls_complex(input.AppointmentBody, logger, UrlFinder.UrlType.Http);
    }

    /// <summary>
    /// Returns URL strings rather than containers, asking for https.
    /// </summary>
    public static List<string> TakeOutAllHttpsUrlstrings(MatchingresultItem match, Matchinginput input)
    {
        if (match.InnercontentUsedWhenMatching != null)
            return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls(match.InnercontentUsedWhenMatching,
                UrlFinder.UrlType.Https);

        return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls(input.AppointmentBody, UrlFinder.UrlType.Https);
    }

    public static List<string> TakeOutAllHttpUrlstrings(MatchingresultItem match, Matchinginput input)
    {
        if (match.InnercontentUsedWhenMatching != null)
            return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls(match.InnercontentUsedWhenMatching, UrlFinder.UrlType.Http);

        return DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls(input.AppointmentBody, UrlFinder.UrlType.Http);
    }

    /// <summary>
    /// Same content choice, returning every URI string that UriHelper finds.
    /// </summary>
    public static List<string> TakeOutAllUrisStrings(MatchingresultItem match, Matchinginput input)
    {
        if (match.InnercontentUsedWhenMatching != null) return UriHelper.GetAllUris(match.InnercontentUsedWhenMatching);

        return UriHelper.GetAllUris(input.AppointmentBody);
    }
}
