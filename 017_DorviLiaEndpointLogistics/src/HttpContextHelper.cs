/*
 * Reads the API version header from an HTTP request. It returns null when the context, request or
 * headers are missing, and also when reading throws, in which case the error is logged first.
 */
using Microsoft.AspNetCore.Http;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.EndpointLogistics;

public static class HttpContextHelper
{
    public static string HEADER_VERSION = "x-api-version";
    public static string? GetHeaderRaw_version(HttpContext context, Microsoft.Extensions.Logging.ILogger logger)
    {
        return GetHeader(context, HEADER_VERSION, logger);
    }

    private static string? GetHeader(HttpContext? context, string header, Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            if (context?.Request?.Headers is null) return null;

            // A missing header gives null. If the header has several values, the StringValues
            // conversion joins them with commas.
            return context.Request.Headers[header];
        }
        catch (Exception e)
        {
            logger.JalviviaError(e, $"Failed when trying to read the header '{header}'.");
            return null;
        }
    }
}
