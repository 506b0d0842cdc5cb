/*
 * Wraps the rest of the request pipeline so that an exception thrown further down becomes a JSON
 * error response instead of propagating. Invoke awaits the next delegate. On failure it picks an
 * HTTP status from the exception type, writes a body of the form {"message": ...} and then calls
 * LogFailure. LogFailure splits on the same exception types to decide whether the stack trace is
 * logged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ResourceManagerAPI.Middleware
{
    /// <summary>
    /// Handles all unhandled and uncaught exceptions
    /// </summary>
    public class ErrorHandler
    {
        /// <summary>
        /// Next component in the pipeline; everything registered after this middleware runs inside
        /// the try below.
        /// </summary>
        private readonly RequestDelegate _next;
        private readonly ILogger<ErrorHandler> _logger;

        public ErrorHandler(RequestDelegate next, ILogger<ErrorHandler> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception error)
            {
                HttpResponse response = context.Response;
                response.ContentType = "application/json";

                // Logic for retrieving status code
                HttpStatusCode httpStatus =
                    error switch
                    {
                        ArgumentException =>
                            HttpStatusCode.BadRequest,

                        KeyNotFoundException =>
                            HttpStatusCode.NotFound,

                        UnauthorizedAccessException =>
                            HttpStatusCode.Unauthorized,

                        _ =>
                            HttpStatusCode.InternalServerError
                    };
                // Switch arms are tried in order, so subclasses such as ArgumentNullException also
                // map to 400; any unlisted type falls to 500.
                response.StatusCode = (int)httpStatus;
                string responseMessage = JsonSerializer.Serialize(new { message = error?.Message });
                await response.WriteAsync(responseMessage);

                LogFailure(context, error, httpStatus);
            }
        }

        private void LogFailure(HttpContext context, Exception error, HttpStatusCode httpstatus)
        {
            // Formats as name plus number, e.g. "BadRequest(400)".
            string httpstatuscode = $"{httpstatus}({(int)httpstatus})";
            var pathRaw = context.Request.Path.ToString().ToLower();
            // Lower-cased with trailing slashes removed, e.g. "/Api/Gateway/Delete/" becomes
            // "/api/gateway/delete"; a bare "/" trims to empty and is logged as the placeholder
            // below.
            string pathToWebservice = pathRaw.ToString().ToLower().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(pathToWebservice))
            {
                pathToWebservice = "*UNKNOWN-WEBSERVICE*";
            }

            // remove stacktrace for known error casues:
            if (error is ArgumentException ||
                error is UnauthorizedAccessException ||
                error is KeyNotFoundException )
            {
                _logger.JalviviaWarning($"Call towards '{pathToWebservice}', failed with http status {httpstatuscode}; '{error.Message}'.");
            }
            else
            {
                // Any other exception is handed to the logger so its stack trace is recorded.
                _logger.JalviviaWarning(error, $"Call towards '{pathToWebservice}', failed with http status {httpstatuscode}; '{error.Message}'.");
            }
        }
    }
}
