/*
 * Health check: GET events/status returns a fixed message, under the same events route prefix as
 * the event-receiving controller.
 */
using Microsoft.AspNetCore.Mvc;

namespace DorviLia.lorravo.Controllers
{
    [Produces("application/json")]
    [ApiController]
    [Route("events")]
    public class StatusController : ControllerBase
    {
        public StatusController() { }

        [HttpGet("status")]
        public IActionResult GetStatus()
        {
            return Content("Events web server is running!");
        }
    }
}
