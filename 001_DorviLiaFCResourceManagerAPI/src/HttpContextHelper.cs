/*
 * Reads request headers for the API, chiefly the version header, which GetHeader_version checks
 * and returns as the text of the parsed ApiVersion.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.FC.ResourceManagerAPI;

public static class HttpContextHelper
{
    public static string HEADER_APPLICATIONKEY = "api-key";
    private const string HEADER_APPLICATIONKEY_ExpectedValue = "<application-key>";
    public static string HEADER_CALLINGHOSTID = "calling-host-id";
    public static string HEADER_VERSION = "x-api-version";

    /// <summary>
    /// An absent or blank header returns defaultWhenMissing, e.g. 1.0. A value that ApiVersion
    /// cannot parse, such as abc, throws ArgumentException instead of falling back to the default.
    /// </summary>
    public static string GetHeader_version(HttpContext context, ILogger logger, string defaultWhenMissing = "1.0")
    {
        var version = GetHeader(context, HEADER_VERSION, logger);

        if (!string.IsNullOrWhiteSpace(version))
        {
            var success = ApiVersion.TryParse(version, out ApiVersion apiVersion);

            if (success)
            {
                return apiVersion.ToString();
            }

            throw new ArgumentException($"Header '{HEADER_VERSION}' contained '{version}', which is not a valid version number. Expects format [MAJOR.MINOR], like '1.0', '2.1'. Empty or not sending the header will request the latest version for the web service.");
        }

        return defaultWhenMissing;
    }

    /// <summary>
    /// Returns null when the context, request or header collection is missing or reading fails, so
    /// callers treat all of these like an absent header.
    /// </summary>
    private static string? GetHeader(HttpContext context, string header, ILogger logger)
    {
        try
        {
            if (context?.Request?.Headers == null)
            {
                return null;
            }

            return context.Request.Headers[header];
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed when trying to read the header '{header}'.");
            return null;
        }
    }
}
