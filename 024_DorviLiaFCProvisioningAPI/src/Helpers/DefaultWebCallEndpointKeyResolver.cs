using Microsoft.AspNetCore.Mvc;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ProvisioningAPI.Helpers;

/// <summary>
/// Resolves the <see cref="WebCallEndpointKey"/> for a request by inspecting
/// the matched route endpoint.
/// </summary>
public sealed class DefaultWebCallEndpointKeyResolver : IWebCallEndpointKeyResolver
{
    public DefaultWebCallEndpointKeyResolver(ILogger<DefaultWebCallEndpointKeyResolver> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds a key from the request's HTTP method, route template and API version.
    /// Returns <see cref="WebCallEndpointKey.Empty"/> when:
    /// <list type="bullet">
    ///   <item>The endpoint is not a route endpoint.</item>
    ///   <item>The route template is empty or whitespace.</item>
    ///   <item>The API version has not been resolved yet.</item>
    ///   <item>The HTTP method is empty or whitespace.</item>
    ///   <item>Any other unexpected error occurs (logged at Warning).</item>
    /// </list>
    /// Callers must treat <see cref="WebCallEndpointKey.Empty"/> as
    /// "do not record metrics for this request".
    /// </summary>
    public WebCallEndpointKey Resolve(HttpContext context)
    {
        if (context == null)
        {
            return WebCallEndpointKey.Empty;
        }

        try
        {
            // The cast yields null both for non-route endpoints and when no endpoint has been
            // matched.
            var routeEndpoint = context.GetEndpoint() as RouteEndpoint;

            if (routeEndpoint == null)
            {
                return WebCallEndpointKey.Empty;
            }

            // Normalizing makes templates that differ only by a leading "~" or a trailing slash
            // share one key.
            var route = NormalizeRoute(routeEndpoint.RoutePattern.RawText ?? string.Empty);

            if (string.IsNullOrWhiteSpace(route))
            {
                return WebCallEndpointKey.Empty;
            }

            // Depends on API versioning having already picked a version, such as "1.0". Call this
            // only after routing and version selection.
            var version = context.GetRequestedApiVersion()?.ToString();

            if (string.IsNullOrWhiteSpace(version))
            {
                return WebCallEndpointKey.Empty;
            }

            // Upper-cased so "get" and "GET" share one key.
            var method = context.Request.Method?.ToUpper();

            if (string.IsNullOrWhiteSpace(method))
            {
                return WebCallEndpointKey.Empty;
            }

            return new WebCallEndpointKey(method, route, version);
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, "Failed to resolve endpoint key for web call metrics. Skipping metrics for this request.");
            return WebCallEndpointKey.Empty;
        }
    }

    private static string NormalizeRoute(string route)
    {
        if (string.IsNullOrEmpty(route))
        {
            return string.Empty;
        }

        route = route.Trim();

        // For example, "~/api/x/" becomes "/api/x/" here and "/api/x" after the trim below.
        if (route.StartsWith("~/", StringComparison.Ordinal))
        {
            route = route.Substring(1);
        }
        else if (route.StartsWith("~", StringComparison.Ordinal))
        {
            // For example, "~api/x" becomes "api/x", and the slash is added below.
            route = route.Substring(1);
        }

        if (!route.StartsWith("/", StringComparison.Ordinal))
        {
            route = "/" + route;
        }

        // Keeps a lone "/" intact. Longer routes lose every trailing slash, so "/a//" becomes
        // "/a".
        if (route.Length > 1)
        {
            route = route.TrimEnd('/');
        }

        return route;
    }

    private readonly ILogger<DefaultWebCallEndpointKeyResolver> _logger;
}
