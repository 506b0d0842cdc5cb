/*
 * Emails the person who forwarded a meeting when that meeting was declined, and also when it was
 * accepted if that setting is on. Each pass asks the repository for forwarded meetings due for
 * notification in the allowed response states. It fills the matching HTML template with encoded
 * meeting details, sends it through the message manager and saves a notification record with the
 * outcome. A meeting whose response has no template gets no email and no record.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace DorviLia.SMS.Service.Threads
{
    public class ForwardedMeetingThread : RunAsThread
    {
        private readonly ILogger<ForwardedMeetingThread> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly IMessageManager messageManager;
        private readonly ITemplateProvider templateProvider;
        private readonly RequestRestartService requestRestartService;
        private readonly ForwardedMeetingNotificationRepository forwardedMeetingNotificationRepository;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly UsageTracker _usageTracker;

        /// <summary>
        /// Passes a 10-second interval to the base, converted to whole seconds.
        /// </summary>
        public ForwardedMeetingThread(
            ILogger<ForwardedMeetingThread> logger,
            ApplicationSettings applicationSettings,
            IMessageManager messageManager,
            ITemplateProvider templateProvider,
            RequestRestartService requestRestartService,
            ForwardedMeetingNotificationRepository forwardedMeetingNotificationRepository,
            IMiniProfiler joinMiniProfiler,
            UsageTracker usageTracker
        ) : base(logger, nameof(ForwardedMeetingThread), (int)TimeSpan.FromSeconds(10).TotalSeconds)
        {
            _logger = logger;
            _appSettings = applicationSettings;
            this.messageManager = messageManager;
            this.templateProvider = templateProvider;
            this.requestRestartService = requestRestartService;
            this.forwardedMeetingNotificationRepository = forwardedMeetingNotificationRepository;
            _joinMiniProfiler = joinMiniProfiler;
            _usageTracker = usageTracker;
        }

        public override void WorkerLoop()
        {
            // Checked before the profiler starts, so nothing runs while the feature is disabled or
            // a restart is pending.
            if (requestRestartService.IsRestartRequested || !_appSettings.ForwardedMeetingNotificationsEnabled)
            {
                return;
            }

            _joinMiniProfiler.Start(ThreadName);

            // "declined" is always requested, and "accepted" is added only when its setting is on;
            // this list filters what the repository returns.
            var status = new List<string> { "declined" };
            if (_appSettings.AcceptedForwardedMeetingNotificationsEnabled)
            {
                status.Add("accepted");
            }

            using (_joinMiniProfiler.Step($"WorkerLoop"))
            {
                foreach (var forwardedMeetingNotification in forwardedMeetingNotificationRepository.GetForwardedMeetingsDueForNotification(status))
                {
                    // Built up front but saved only when a template body was found.
                    var notification = new ForwardedMeetingNotification
                    {
                        ForwardedMeetingId = forwardedMeetingNotification.ForwardedMeeting.Id,
                        NotificationType = "email",
                        Recipient = forwardedMeetingNotification.ForwardedByAddress
                    };

                    var templateBody = (string)null;
                    var templateSubject = "Forwarded meeting was ";

                    // Response is compared case-sensitively. Any other value, such as "Accepted",
                    // leaves the body null, so the meeting is skipped without a saved record.
                    if (forwardedMeetingNotification.ForwardedMeeting.Response == "accepted")
                    {
                        templateBody = templateProvider.GetTemplate("forwardedMeetingAccepted.html");
                        templateSubject += "accepted";
                    }
                    else if (forwardedMeetingNotification.ForwardedMeeting.Response == "declined")
                    {
                        templateBody = templateProvider.GetTemplate("forwardedMeetingDeclined.html");
                        templateSubject += "declined";
                    }

                    if (!string.IsNullOrEmpty(templateBody))
                    {
                        // Counted before sending, so failed sends are counted too.
                        _usageTracker.UpdateCounterAndTimestamp("join.notification.forwardedmeeting");

                        try
                        {
                            // Meeting values are HTML-encoded because they are inserted into an
                            // HTML template; StartTime uses its default ToString formatting.
                            templateBody = templateBody.Replace("%invitee%", WebUtility.HtmlEncode(forwardedMeetingNotification.ForwardedMeeting.RoomAddress));
                            templateBody = templateBody.Replace("%subject%", WebUtility.HtmlEncode(forwardedMeetingNotification.ForwardedMeeting.Subject));
                            templateBody = templateBody.Replace("%starttime%", WebUtility.HtmlEncode(forwardedMeetingNotification.ForwardedMeeting.StartTime.ToString()));

                            _logger.JalviviaInformation($"Sending forwarded meeting notification to {forwardedMeetingNotification.ForwardedByAddress}");

                            messageManager.SendMessage(
                                templateSubject,
                                templateBody,
                                new List<string> { forwardedMeetingNotification.ForwardedByAddress },
                                true,
                                MailPriority.Normal
                            );

                            notification.Success = true;
                        }
                        catch (Exception ex)
                        {
                            _logger.JalviviaWarning(ex, $"Error when sending email: {ex.Message}");
                            notification.Success = false;
                        }

                        // Saved whether or not the send succeeded; Success records which.
                        forwardedMeetingNotificationRepository.SaveForwardedMeetingNotification(notification);
                    }
                }
            }

            _joinMiniProfiler.Stop();
        }
    }
}
