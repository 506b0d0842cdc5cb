/*
 * Serves the log bundle as a zip download to callers that pass the ConfigAccess policy. The
 * response is marked as not cacheable.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.LogBundle;
using DorviLia.ConfigV2.Helpers;

namespace DorviLia.ConfigV2.Controllers;

[ApiController]
[Authorize(Policy = "ConfigAccess")]
[Microsoft.AspNetCore.Mvc.Route("api/logbundle")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class LogBundleController : ControllerBase
{
    private readonly ILogBundler _logBundler;

    public LogBundleController(ILogBundler logBundler)
    {
        _logBundler = logBundler;
    }

    [HttpGet]
    public IActionResult Download()
    {
        // A missing log file or directory becomes a 404 instead of an unhandled exception; any
        // other error still propagates.
        try
        {
            return File(_logBundler.OpenLogBundle(), "application/zip", "veldelor_logs.zip");
        }
        catch (System.IO.FileNotFoundException)
        {
            return NotFound();
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            return NotFound();
        }
    }
}
