/*
 * Receives Cisco end-point events by HTTP POST at events/ciscoendpoints, reads the raw XML body as
 * one string and hands it to the injected listener's AddFeedbackData. Any exception from reading
 * or saving is logged and not rethrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorviLia.lorravo.Listeners;
using DorviLia.Core.Library.Log.ModernLog;
namespace DorviLia.lorravo.Controllers
{
    [ApiController]
    [Route("events")]
    public class EventsController : ControllerBase
    {
        private readonly ILogger<EventsController> _logger;
        CiscoEndpointsListener CiscoEndpointsListener;
        /// <summary>
        /// Both the listener and the logger come from dependency injection.
        /// </summary>
        public EventsController(CiscoEndpointsListener ciscoEndpointsListener, ILogger<EventsController> logger)
        {
            CiscoEndpointsListener = ciscoEndpointsListener;
            _logger = logger;
        }
        //# no need for data model
        //# Cisco sends a SOAP XML so we need to read the body
        [Consumes("text/xml")]
        [HttpPost("ciscoendpoints")]
        public async Task PostCiscoEndPointData()
        {
            try
            {
                using (StreamReader reader = new StreamReader(Request.Body))
                {
                    // The whole body is read into memory before the listener sees it, and
                    // disposing the reader also closes the request stream.
                    await CiscoEndpointsListener.AddFeedbackData(await reader.ReadToEndAsync());

                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not receive/save Cisco end-point event {ex}");
            }
        }
    }
}
