using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DorviLia.FC.Library.Apis.ResourceManager.Gateway.Messages;

namespace DorviLia.FC.ResourceManagerAPI.Controllers
{
    /// <summary>
    /// Base controller for all other controllers. Should only be used in inheritances.
    /// </summary>
    public class DorviliaBasecontroller : ControllerBase
    {
        /// <summary>
        /// Stores classname from child controller for use in logging.
        /// </summary>
        private string _classname;

        /// <summary>
        /// Injected logger.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        //-------------------------------------------------------------------------------

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        /// <param name="callingClassname"></param>
        /// <param name="logger"></param>
        public DorviliaBasecontroller(string callingClassname, Microsoft.Extensions.Logging.ILogger logger)
        {
            // The derived controller's name given here appears in every log line and in the 404
            // text, so the route failure names the controller that caught it.
            _classname = callingClassname;
            _logger = logger;
        }

        //-------------------------------------------------------------------------------

        /// <summary>
        /// Expected to be used within a try/catch to do default exception handling for a webmethod and to log the result.
        /// </summary>
        /// <param name="webmethod">Name of webmethod where handling is being done.</param>
        /// <param name="ex">Exception being handled.</param>
        /// <param name="output">Output to update. Only a header status desc is updated.</param>
        protected void DefaultExceptionsHandling(string webmethod, Exception ex, OutputBaseClass output)
        {
            // Built once and used for both the log entry and the status description, so the two
            // always match. ex must not be null, because ex.Message is read before any check.
            string optionalstatusdesc = $"{_classname}.{webmethod} failed with '{ex.Message}'.";

            // Log output
            _logger.JalviviaError(ex, optionalstatusdesc, null, nameof(DefaultExceptionsHandling));

            //  add response exception information
            if (output == null)
            {
                // Are we dealing with an output model that could not be instantiated??
                // Probably logging won't be possible. We could MAYBE return a replacment model however.
                // NOT DOABLE: (Unable to determine output model.)
            }
            else if (output.Header?.StatusDescription == null) // Only update 'StatusDescription' if it was not already set.
            {
                // The outer condition also holds when Header is null. This guard stops a write
                // into a missing header, and leaves the output unchanged in that case.
                if (output.Header != null)
                {
                    // Add as much details as allowed.
                    if (_logger.IsEnabled(LogLevel.Debug))
                        output.Header.StatusDescription = optionalstatusdesc + Environment.NewLine + Environment.NewLine + ExceptionHelper.GetFormattedException(ex, true);
                    else
                        output.Header.StatusDescription = optionalstatusdesc;
                }
            }
        }

        //-------------------------------------------------------------------------------

        /// <summary>
        /// This method catches all unknown route or versions. It will return HTTP Status NotFound (404),
        /// and will log the request headers, query parameters and the body.
        /// </summary>
        /// <returns></returns>
        [Route("{**catchAll}")]
        public async Task<IActionResult> CatchAll()
        {
            // Route
            var route = this.Request.Path;

            // API Version
            var version = this.Request?.Headers["x-api-version"];

            // Status message returned to the caller.
            var statusmessage = $"Invalid route called.\nEither the route '{route}' is wrong, or the sent version number '{version}' is wrong.\nThe controller '{_classname}' was unable to find matching endpoint.";

            // Log output
            var logmessage = statusmessage;

            // LOG: DO NOT LOG (EXPENSIVE) HTTP DETAILS/BODY IF DEBUGGER IS NOT ATTACHED!!
            if (Debugger.IsAttached)
            {
                // The request details and body are read only here. Without a debugger, the request
                // is never inspected beyond its path and version header.
                logmessage += $"\nROUTE         : {route}\n" +
                    $"CONTROLLER    : {_classname}\n" +
                    $"METHOD        : {this.Request.Method}\n" +
                    $"VERSION       : {version}\n" +
                    $"HTTPS         : {this.Request.IsHttps}\n" +
                    $"CONTENT TYPE  : {this.Request.ContentType}";

                // Headers
                if (Request.Headers?.Count > 0)
                {
                    logmessage += $"{Environment.NewLine}HEADERS ({Request.Headers.Count})";

                    // Add tag for "..".
                    var tag = "[..]";

                    // Entries
                    foreach (var entry in Request.Headers)
                    {
                        // Only a header named exactly "api-key" has its value replaced. Every
                        // other header is logged in shortened form.
                        if (entry.Key == "api-key")
                        {
                            // Do not log the actual API key.
                            logmessage += $"{Environment.NewLine}  - {entry.Key}: * NOT-LOGGED-DUE-TO-SECURITY *";
                        }
                        else
                        {
                            // All other args.
                            logmessage += $"{Environment.NewLine}  - {TextHelper.GetFirstX(entry.Key, 50, tag)}:{TextHelper.GetFirstX((string)entry.Value, 100, tag)}";
                        }
                    }
                }
                else
                {
                    logmessage += Environment.NewLine + "ZERO headers received.";
                }

                // Query
                if (Request.Query?.Count > 0)
                {
                    logmessage += $"{Environment.NewLine}QUERY PARAMETERS ({Request.Query.Count})";

                    // Add tag for "..".
                    var tag = "[..]";

                    // Entries
                    foreach (var entry in Request.Query)
                    {
                        // Keys are cut at 50 characters and values at 100, with "[..]" as the tag.
                        // A key sent several times is cast to a single comma-joined string.
                        logmessage += $"{Environment.NewLine}  - {TextHelper.GetFirstX(entry.Key, 50, tag)}:{TextHelper.GetFirstX((string)entry.Value, 100, tag)}";
                    }
                }
                else
                {
                    logmessage += Environment.NewLine + "ZERO query parameters received.";
                }

                // Body
                string body = null;
                // Reads the whole body into memory. That is acceptable only because this branch
                // runs under a debugger.
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    var theresult = await reader.ReadToEndAsync();
                    body = theresult;
                }
                // A body of only whitespace is reported as "Nothing sent in BODY". The reported
                // length counts characters, not bytes.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    // Content
                    logmessage += $"{Environment.NewLine}BODY LENGTH {body.Length}";
                    logmessage += TextHelper.GetFirstX(body, 200, "[..]");
                }
                else
                {
                    logmessage += Environment.NewLine + "Nothing sent in BODY.";
                }
            }
            else
            {
                logmessage += " - Attach DEBUGGER for logging of received input.";
            }
            // Logged as a warning because an unknown route is a caller error, not a server fault.
            // Only statusmessage is returned, so the headers, query and body reach the log but
            // never the response.
            _logger.JalviviaWarning(logmessage, null, nameof(CatchAll));

            // Return NotFound HTTP Status (404), as no matching endpoint has been found.
            return this.NotFound(statusmessage);
        }
    }
}
