/*
 * Gives API controllers shared helpers for reading the x-api-version header, reading the request
 * body, logging failures and producing error outputs wrapped in DorviliaOutputBaseClass. Derived
 * controllers pass their own class name and a logger, and that name appears in the log messages
 * written here. GetRequestedVersionnumber caches the parsed header for the life of the controller
 * instance. LogwarningAndCreateFailedResult and CatchAll use that cached value to fill
 * RequestedVersion. Exception handling and the failed-result builder both log before they write
 * into the output header.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Webservices;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System.Diagnostics;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Webservices;

public class DorviliaBasecontroller : ControllerBase
{
    protected ILogger<DorviliaBasecontroller> _logger;
    private string _classname;
    private string _requestedVersionstring;
    private int _requestedVersionnumber;
    /// <param name="parentClassname">GetType().Name would mostly always do in the child-class</param>
    public DorviliaBasecontroller(string parentClassname, ILogger<DorviliaBasecontroller> logger)
    {
        _classname = parentClassname;
        _logger = logger;
    }
    /// <summary>
    /// This will only return integer. So if v0.5 will return 0. To get actual version-string use Request?.Headers["x-api-version"]. If no x-api-version is found then 0 will be returned.
    /// </summary>
    protected int GetRequestedVersionnumber()
    {
        // The string doubles as the cache flag. Once the header gave a value, later calls return
        // the stored number without reading it again. When no value was found, the string stays
        // null and the header is read again on the next call.
        if (_requestedVersionstring == null)
        {
            _requestedVersionstring = Request?.Headers["x-api-version"] is StringValues versionHeader ? (string)versionHeader : null;
            // Anything that is not a plain integer leaves 0: "3" gives 3, while "0.5" or a missing
            // header gives 0. The bool result is ignored, so no error is raised.
            int.TryParse(_requestedVersionstring, out _requestedVersionnumber);
        }
        return _requestedVersionnumber;
    }


    public static async Task<string> GetBodyAsString(HttpContext? httpcontext)
    {
        // A null context, request or body gives null instead of throwing.
        var originalBody = httpcontext?.Request?.Body;
        if (originalBody == null)
        {
            return null;
        }
        // The reader is not disposed, because disposing a StreamReader also closes the body stream
        // it wraps.
        var rs = new StreamReader(originalBody);
        // Reading the stream
        rs.BaseStream.Seek(0, SeekOrigin.Begin);
        // Both seeks need a seekable body stream, and a non-seekable one makes Seek throw
        // NotSupportedException. Rewinding first reads the whole body regardless of earlier reads,
        // and rewinding afterwards lets later code read it again.
        var logstring = await rs.ReadToEndAsync();
        // Rewinding the body back to the beggining so it's possible to read later
        rs.BaseStream.Seek(0, SeekOrigin.Begin);
        return logstring;
    }
    /// <summary>
    /// Instance shortcut that passes the controller's current HttpContext to the static overload.
    /// </summary>
    public async Task<string> GetBodyAsString()
    {
        return await GetBodyAsString(HttpContext);
    }

    protected void DefaultExceptionsHandling(string webmethod, Exception ex, DorviliaOutputBaseClass output)
    {
        // The error is always logged, with the controller name and web method in the message,
        // whether or not the output can carry it.
        var m = $"{_classname}.{webmethod} failed with '{ex.Message}'.";
        _logger.JalviviaError(ex, m);

        // Had nothing before...
        if(output == null || output.Header?.StatusDetails == null)
        {
            // Details are written only when an output with a header exists and nothing has set
            // StatusDetails yet, so a more specific message set earlier is kept.
            if(output?.Header != null)
            {
                // Send more details on error back if debug is on
                if(_logger.IsEnabled(LogLevel.Debug))
                {
                    // At Debug level the formatted exception is appended after a blank line;
                    // otherwise only the one-line summary is sent back.
                    output.Header.StatusDetails = m + Environment.NewLine + Environment.NewLine + ExceptionHelper.GetFormattedException(ex, true);
                }
                else
                {
                    output.Header.StatusDetails = m;
                }
            }
        }
    }

    /// <summary>
    /// Log warning message (including requested url) and return a failed result.
    /// </summary>
    /// <returns></returns>
    protected DorviliaOutputBaseClass LogwarningAndCreateFailedResult(string requestUri, string statuscode, string warningmessage, string failedAt, int versionnumber)
    {
        // The log line includes the request URI, while the returned header carries only the plain
        // warning text as StatusDetails.
        var msg = $"WS {_classname}.{requestUri} - FAILED{Environment.NewLine}{warningmessage}";
        // Keep a copy of the warnings in a general log 
        _logger.JalviviaWarning(msg);
        // The object initializer replaces the header built by the constructor, so the fields set
        // here are the ones the caller sees; RequestedVersion comes from the cached x-api-version
        // value.
        return new DorviliaOutputBaseClass(GetRequestedVersionnumber())
        {
            Header = new DorviliaOutputBaseClass.OutputHeaderClass(versionnumber, GetRequestedVersionnumber())
            {
                RequestedVersion = GetRequestedVersionnumber(),
                VersionNumber = versionnumber,
                FailedAt = failedAt,
                StatusCode = statuscode,
                StatusDetails = warningmessage
            }
        };
    }

    /// <summary>
    /// "Catch all" for trying to deal with when the URL suggest that the call uses this controller, but the call can't differentiate between specific actions.
    /// So this is a "catch all" in this controller being a "catch none that fits".
    /// </summary>
    /// <returns></returns>
    [NonAction]
    public async Task<IActionResult> CatchAll()
    {
        // [NonAction] keeps routing from mapping this method, so it runs only when code calls it.
        // The short status message goes to the client, while the log message gets request details
        // only when a debugger is attached.
        var pathandquery = Request.Path;
        var requestVersionstring = Request?.Headers["x-api-version"];
        var statusmessage = $"WS {Request.Method}-call towards {pathandquery} failed; Was no corresponding action in the controller '{_classname}' that handeled the request version '{requestVersionstring}'.";
        var logmessage = statusmessage;
        if (Debugger.IsAttached)
        {
            logmessage += Environment.NewLine + "METHOD: " + Request.Method;
            logmessage += $"{Environment.NewLine}HTTPS: {Request.IsHttps}";
            logmessage += Environment.NewLine + "CONTENT TYPE: " + Request.ContentType;
            if (Request.Headers?.Count > 0)
            {
                logmessage += $"{Environment.NewLine}HEADERS ({Request.Headers.Count})";
                var postfix = "[..]";
                foreach (var header in Request.Headers)
                {
                    // Values of the api-key header (exact case) and of Authorization (any case)
                    // are replaced by a marker rather than written to the log.
                    if (header.Key == "api-key" || string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        logmessage += Environment.NewLine + "  - " + header.Key + ": * NOT-LOGGED-DUE-TO-SECURITY *";
                    }
                    else
                    {
                        // Keys and values are passed to TextHelper.GetFirstX with limits of 50 and
                        // 100 and the "[..]" postfix.
                        logmessage += $"{Environment.NewLine}  - {TextHelper.GetFirstX(header.Key, 50, postfix)}:{TextHelper.GetFirstX(header.Value, 100, postfix)}";
                    }
                }
            }
            else
            {
                logmessage += Environment.NewLine + "ZERO headers received.";
            }

            if (Request.Query?.Count > 0)
            {
                logmessage += $"{Environment.NewLine}QUERY PARAMETERS ({Request.Query.Count})";
                var postfix = "[..]";
                foreach (var query in Request.Query)
                {
                    logmessage += $"{Environment.NewLine}  - {TextHelper.GetFirstX(query.Key, 50, postfix)}:{TextHelper.GetFirstX(query.Value, 100, postfix)}";
                }
            }
            else
            {
                logmessage += Environment.NewLine + "ZERO query parameters received.";
            }

            string content = null;
            // Unlike GetBodyAsString, this does not seek first, so the body is read from its
            // current position.
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                content = await reader.ReadToEndAsync();
            }
            if (!String.IsNullOrWhiteSpace(content))
            {
                logmessage += $"{Environment.NewLine}BODY LENGTH {content.Length}";
                // The body goes through GetFirstX with a limit of 200 and is appended directly
                // after the length line.
                logmessage += TextHelper.GetFirstX(content, 200, "[..]");
            }
            else
            {
                logmessage += Environment.NewLine + "Nothing sent in BODY.";
            }


        }
        else
        {
            logmessage += $" - Attach DEBUGGER for logging of received input.";
        }
        _logger.JalviviaWarning(logmessage);

        // Version 0 is used as the served version, the header reports
        // UNKNOWN_ACTION_IN_CONTROLLER, and the output is returned as the body of an HTTP 404.
        var output = new DorviliaOutputBaseClass(0, GetRequestedVersionnumber());
        output.Header.StatusCode = DorviliaOutputBaseClass.OutputHeaderClass.STATUS_UNKNOWN_ACTION;
        output.Header.StatusDetails = statusmessage;
        return NotFound(output);
    }
}
