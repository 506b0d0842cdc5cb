/*
 * Times each request through the rest of the pipeline and logs one debug line with client address,
 * path, milliseconds, status and content type.
 */
using DorviLia.Core.Library.Log.ModernLog;

#nullable disable

namespace DorviLia.JOIN.Webserver.Middleware
{
    using Microsoft.AspNetCore.Http;

    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Primitives;

    using System.Diagnostics;

    /// <summary>
    /// Middleware to log all requests with timing
    /// </summary>
    public class LogRequestsMiddleware
    {
        private readonly ILogger<LogRequestsMiddleware> _logger;

        private readonly RequestDelegate _next;

        public LogRequestsMiddleware(RequestDelegate next, ILogger<LogRequestsMiddleware> logger)
        {
            _logger = logger;
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // The address comes only from the X-Forwarded-For header; if that header is absent,
            // the address is left empty.
            context.Request.Headers.TryGetValue("X-Forwarded-For", out var clientIp);
            var sw = Stopwatch.StartNew();
            // If a later component throws, the exception passes through and no line is logged.
            await _next.Invoke(context);
            // Status and content type are read only after the pipeline returns, so they come from
            // the final response.
            _logger.JalviviaDebug($"Request from {clientIp} to {context.Request.Path} took {sw.ElapsedMilliseconds} ms. Response {context.Response.StatusCode} {context.Response.ContentType}");
        }
    }
}
