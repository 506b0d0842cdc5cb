/*
 * Lists scheduled meetings for the room whose address is the authenticated user's name, under the
 * Macro policy. That name is matched against endpoint aliases, and the first video system of the
 * match is used to turn each scheduled meeting from JOINConnection into OBTPMeetingInfo, one
 * awaited call at a time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.JOIN.Webserver.Auth;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.EWSEmulator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.JOIN.Webserver.Controllers
{
    [Route("/meetings")]
    [ApiController]
    public class MacroMeetingsController : ControllerBase
    {
        private readonly ApplicationSettings _applicationSettings;
        private readonly JOINConnection _joinConnection;
        private readonly ILogger<MacroMeetingsController> _logger;

        public MacroMeetingsController(ApplicationSettings applicationSettings, JOINConnection joinConnection, ILogger<MacroMeetingsController> logger)
        {
            _applicationSettings = applicationSettings;
            _joinConnection = joinConnection;
            _logger = logger;
        }

        [HttpGet]
        [Authorize(Policy = PolicyName.Macro)]
        public async Task<IActionResult> GetMeetings(DateTime start, DateTime end, int limit = 25)
        {
            // This is the username claim set by the Basic handler, used here as the room email.
            var room_email = HttpContext.User?.Identity?.Name;

            if(string.IsNullOrEmpty(room_email))
            {
                return Unauthorized();
            }

            var endpoint = _applicationSettings.endpoints.FirstOrDefault(e => e.Alias.EqualsIgnoreCase(room_email));

            // No matching endpoint, or an endpoint without video systems, is treated like unknown
            // credentials.
            if(endpoint == null || endpoint.VideoSystems.Count == 0)
            {
                return Unauthorized();
            }

            var videoSystem = endpoint.VideoSystems.First();

            var result = new List<OBTPMeetingInfo>();

            try
            {
                var dbResults = await _joinConnection.GetScheduledMeetings(room_email, start, end, true);

                foreach (var m in dbResults)
                {
                    var meeting = await _joinConnection.GetMeetingInfo(m, videoSystem, room_email);
                    result.Add(meeting);
                    // The count is checked after adding, so 40 meetings with limit 25 return 25,
                    // and a limit of 0 still returns one meeting.
                    if (result.Count >= limit)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or conversion discards the partial list.
                _logger.JalviviaError(ex, "Error while getting meetings from the database. " + ex.Message);
                return StatusCode(500);
            }

            return Ok(result);
        }
    }
}
