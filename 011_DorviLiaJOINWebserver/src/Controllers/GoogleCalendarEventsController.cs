/*
 * Receives Google Calendar push notifications when calendar subscriptions are enabled, and answers
 * 404 on both routes when they are off. POST builds a GoogleCalendarNotification from the request
 * headers and queues it on a shared Channel without waiting, so the reply does not depend on
 * processing the event. Both actions are anonymous, so the Basic handler lets them through without
 * reading credentials.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using System;
using System.Threading.Channels;

namespace DorviLia.JOIN.Webserver.Controllers
{
    [Route("/gcal-events")]
    [ApiController]
    public class GoogleCalendarEventsController : ControllerBase
    {
        private readonly ApplicationSettings _appSettings;
        private readonly Channel<GoogleCalendarNotification> _notifications;
        private readonly ILogger<GoogleCalendarEventsController> _logger;

        public GoogleCalendarEventsController(ApplicationSettings appSettings, Channel<GoogleCalendarNotification> notifications, ILogger<GoogleCalendarEventsController> logger) 
        {
            _appSettings = appSettings;
            _notifications = notifications;
            _logger = logger;
        }

        [HttpGet]
        [AllowAnonymous]
        public IActionResult OnGet() 
        {
            if(_appSettings.AdvancedSettings.UseCalendarSubscriptions == false)
            {
                return NotFound();
            }
            return Ok("Hello");
        }

        [HttpPost]
        [AllowAnonymous]
        public IActionResult OnPost()
        {
            if (_appSettings.AdvancedSettings.UseCalendarSubscriptions == false)
            {
                return NotFound();
            }
            try
            {
                var notification = GoogleCalendarNotification.FromHeaders(HttpContext.Request.Headers);
            
                _logger.JalviviaTrace($"Received Google Calendar push notification. ChannelId={notification.ChannelId}, ResourceId={notification.ResourceId}, ResourceState={notification.ResourceState}, MessageNumber={notification.MessageNumber}, ResourceUri={notification.ResourceUri}, ChannelExpiration={notification.ChannelExpiration}");

                // TryWrite returns false instead of waiting when the channel will not take the
                // item, which is reported as 503 so the sender sees a temporary failure.
                if (_notifications.Writer.TryWrite(notification) == false)
                {
                    _logger.JalviviaError("Was not able to write notification to queue");
                    return StatusCode(503);
                }
            }
            catch(Exception ex)
            {
                // Header parsing errors end here as 500; the exception message is appended to the
                // log text.
                _logger.JalviviaError(ex, "Failed to handle calendar subscription event. " + ex.Message);
                return StatusCode(500);
            }

            return Ok();
        }
    }
}
