using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.FC.ResourceManagerAPI;

public static class DebugUri
{
    private const string _debugUriIdentifier = "veldelor.debug-";

    /// <summary>
    /// Gets the IP from a debug URI.
    /// </summary>
    /// <param name="uri">The URI to get the IP from.</param>
    /// <param name="ip">The IP. Empty, if something went wrong.</param>
    /// <param name="logger">The logger.</param>
    /// <returns>true, if succeeded; false, if something failed (logs exception if it can).</returns>
    public static bool TryGetIpPartFromDebugUri(string uri, out string ip, ILogger logger)
    {
        try
        {
            ip = string.Empty;

            // Only URIs starting with the prefix are handled; any other URI returns false with an
            // empty ip.
            if (!uri.StartsWith(_debugUriIdentifier))
            {
                return false;
            }

            if (uri.Contains('@'))
            {
                ip = uri.Substring(0, uri.IndexOf('@'));
                ip = ip.Substring(uri.IndexOf('-') + 1);
            }
            else
            {
                ip = uri.Substring(uri.IndexOf('-') + 1);
            }

            // The pattern only has to appear somewhere in the cut text; ip is returned as cut, not
            // as the match.
            Regex regex = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
            var matches = regex.Matches(ip);
            if (matches.Count == 0)
            {
                ip = string.Empty;
                return false;
            }

            return true; // success
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex, "Could not get IP from debug URI");
            ip = string.Empty;
            return false; // could not parse
        }
    }
}
