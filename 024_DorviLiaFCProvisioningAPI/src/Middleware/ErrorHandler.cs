/*
 * Middleware that wraps every later step of the request pipeline in one try block. An exception
 * thrown further down becomes a JSON error reply plus a log line, so it does not escape the
 * pipeline. The status comes from the exception's type. The body carries only the exception's
 * message, and the request path goes into the log with it.
 */
using System.Net;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.Models;

namespace DorviLia.FC.ProvisioningAPI.Middleware
{
    /// <summary>
    /// Handles all unhandled and uncaught exceptions: the client gets the status that fits the
    /// exception and the message as an ErrorResponse.
    /// </summary>
    public class ErrorHandler
    {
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
                // Type patterns match subclasses and are tried in order. For example,
                // ArgumentNullException derives from ArgumentException and gives 400, while any
                // type not listed gives 500.
                HttpStatusCode httpStatus =
                    error switch
                    {
                        ArgumentException or ValidationException or Helpers.ApplicationException =>
                            HttpStatusCode.BadRequest,

                        KeyNotFoundException or FileNotFoundException =>
                            HttpStatusCode.NotFound,

                        UnauthorizedAccessException or AccessViolationException =>
                            HttpStatusCode.Unauthorized,

                        _ =>
                            HttpStatusCode.InternalServerError
                    };

                HttpResponse response = context.Response;
                response.ContentType = "application/json";
                response.StatusCode = (int)httpStatus;
                await response.WriteAsync(JsonConvert.SerializeObject(new ErrorResponse<string>(error.Message)));

                // The path is lowercased and its trailing slash dropped, so '/Api/Gateways/' is
                // logged as '/api/gateways'.
                string path = context.Request.Path.ToString().ToLower().TrimEnd('/');
                // Only 500 replies log the exception object with its stack. Mapped client errors
                // log just the message.
                if (httpStatus == HttpStatusCode.InternalServerError)
                {
                    _logger.JalviviaWarning(error, $"Call towards '{path}', failed with http status {httpStatus}({(int)httpStatus}); '{error.Message}'.");
                }
                else
                {
                    _logger.JalviviaWarning($"Call towards '{path}', failed with http status {httpStatus}({(int)httpStatus}); '{error.Message}'.");
                }
            }
        }
    }
}
