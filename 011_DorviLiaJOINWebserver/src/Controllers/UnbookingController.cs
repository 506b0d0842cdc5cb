/*
 * Handles the anonymous link that rejects an unbooking: the token from query parameter t
 * identifies an unbook candidate, which is marked rejected, and the outcome is shown as an HTML
 * page. An empty token gives 400 and any exception gives 500; an unknown token or a failed
 * SetRejected still gives 200 with a message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using System;

namespace DorviLia.JOIN.Webserver.Controllers
{
    [ApiController]
    public class UnbookingController : ControllerBase
    {
        private readonly ILogger<UnbookingController> _logger;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly UnbookRoomRepository _unbookRoomRepository;
        private readonly ITemplateProvider _templateProvider;
        private readonly ApplicationSettings _appSettings;

        public UnbookingController(IDbConnectionFactory dbConnectionFactory, UnbookRoomRepository unbookRoomRepository, ITemplateProvider templateProvider, ApplicationSettings appSettings, ILogger<UnbookingController> logger)
        {
            _logger = logger;
            _dbConnectionFactory = dbConnectionFactory;
            _unbookRoomRepository = unbookRoomRepository;
            _templateProvider = templateProvider;
            _appSettings = appSettings;
        }

        [HttpGet]
        [Route("/rejectunbooking")]
        [AllowAnonymous]
        public IActionResult RejectUnbooking([FromQuery(Name = "t")] string rejectToken)
        {
            try
            {
                if (string.IsNullOrEmpty(rejectToken))
                {
                    return BadRequest();
                }

                string result;
                string calendarId;
                // The connection is disposed before the page is built, so reading the template
                // holds no database connection.
                using (var connection = _dbConnectionFactory.GetDbConnection())
                {
                    var candidate = _unbookRoomRepository.GetUnbookRoomCandidateByRejectToken(connection, rejectToken);
                    // "Unknown" fills the %invitee% placeholder when no candidate matches.
                    calendarId = candidate?.CalendarId ?? "Unknown";
                    // Short-circuiting skips SetRejected when no candidate is found; "Ok" needs
                    // both the lookup and the update to succeed.
                    if (candidate == null || !_unbookRoomRepository.SetRejected(connection, rejectToken))
                    {
                        result = "Unknown or expired token";
                    }
                    else
                    {
                        result = "Ok";
                    }
                }

                var content = GetResponseContent(result, calendarId);

                return new ContentResult() { Content = content, ContentType = "text/html", StatusCode = 200 };
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Error when handling rejectunbooking: " + ex.Message);
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Returns the filled template, or the bare result text when the notify setting is off, the
        /// template is empty or reading it throws; the caller sends either one as text/html.
        /// </summary>
        private string GetResponseContent(string result, string calendarId)
        {
            try
            {
                var template = _templateProvider.GetTemplate("dontUnbookRoomClicked.html");
                if (!_appSettings.SendNotificationsNotifyDontUnbookRoomClicked || string.IsNullOrEmpty(template))
                {
                    return result;
                }
                else
                {
                    // For result "Ok", every %result% becomes Ok and every %invitee% becomes the
                    // candidate's calendar id.
                    return template.Replace("%result%", result).Replace("%invitee%", calendarId);
                }
            }
            catch (Exception ex)
            {
                // Template errors are logged without the exception object and never turn into a
                // 500.
                _logger.JalviviaError("Error when getting dontUnbookRoomClicked template: " + ex.Message);
                return result;
            }
        }
    }
}
