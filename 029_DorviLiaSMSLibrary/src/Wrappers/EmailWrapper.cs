/*
 * Builds and sends HTML meeting emails: error, no-show and incompatible-room notices to a
 * meeting's organizer, and dial-in information for each invitee. Every message follows the same
 * path: fetch a named template from the template provider, fill its tokens from the meeting
 * objects through the token replacer and literal %...% replacements, then hand it to the message
 * manager for a single recipient. SendDialinInfo is the central flow. It picks a template per
 * invitee from the meeting type, the settings and the invitee's email domain. It then either
 * emails the text or, when the sender's calendar is to be updated, has the calendar API write it
 * into the organizer's calendar, with a single fallback email if that fails. The progress flags on
 * the scheduled meeting are written back through the repository, so later calls see what was
 * already done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.Wrappers
{
    public class EmailWrapper
    {
        /// <summary>
        /// Collaborators are all supplied through the constructor and only read afterwards;
        /// AppSettings drives every template and routing decision in SendDialinInfo.
        /// </summary>
        private readonly ILogger<EmailWrapper> _logger;
        private ITemplateProvider TemplateProvider;
        private readonly ScheduledMeetingRepository scheduledMeetingRepository;
        private readonly TemplateTokenReplacer templateTokenReplacer;
        private readonly IMiniProfiler _joinMiniProfiler;
        ICalendarIntegrationAPI CalendarAPI;
        IMessageManager Msg;
        ApplicationSettings AppSettings;

        /// <summary>
        /// Only stores the injected services; no template is loaded and nothing is sent until one
        /// of the Send methods is called.
        /// </summary>
        public EmailWrapper(ILogger<EmailWrapper> logger, ApplicationSettings appsettings, IMessageManager msg, ICalendarIntegrationAPI calendarapi, ITemplateProvider templateProvider, ScheduledMeetingRepository scheduledMeetingRepository, TemplateTokenReplacer templateTokenReplacer, IMiniProfiler joinMiniProfiler)
        {
            _logger = logger;
            TemplateProvider = templateProvider;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.templateTokenReplacer = templateTokenReplacer;
            _joinMiniProfiler = joinMiniProfiler;
            AppSettings = appsettings;
            Msg = msg;
            CalendarAPI = calendarapi;
        }

        /// <summary>
        /// Sends one error notice to the meeting organizer, built from the named template. A
        /// missing organizer address or a missing template ends the call quietly. Any exception
        /// from token replacement or sending is caught and logged, so this method never throws to
        /// its caller.
        /// </summary>
        public void SendErrorMessageToOrganizer(DorviLia.SMS.Library.Models.Meeting meeting, string templateName)
        {
            if (string.IsNullOrEmpty(meeting.organizer_email))
                return;


            try
            {
                // The caller passes the template name without extension; ".html" is appended here,
                // so a name X is looked up as "X.html".
                var template = TemplateProvider.GetTemplate(templateName + ".html"); 

                if (string.IsNullOrEmpty(template))
                {
                    _logger.JalviviaError($"Template '{templateName}' not found, skipping to send out email.");
                    return;
                }

                // Tokens are filled from the plain meeting object only; there is no
                // scheduled-meeting context here, and no %invitee% replacement is made.
                template = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(template, meeting);

                // Send message
                var recipients = new List<string>();
                recipients.Add(meeting.organizer_email);
                // The meeting subject is reused as the email subject, and the body is sent as HTML
                // at normal priority.
                Msg.SendMessage(meeting.subject, template, recipients, true, System.Net.Mail.MailPriority.Normal);
                _logger.JalviviaError($"Error information for meeting '{meeting.subject}' emailed to {meeting.organizer_email}.");
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"ERROR: Failed in sending error information for meeting '{meeting.subject}' emailed to {meeting.organizer_email}.");
            }
        }

        /// <summary>
        /// Sends dial-in information to each eligible invitee, or pushes it into the organizer's
        /// calendar, at most once per meeting unless forceSend is true. The checks run in order:
        /// the meeting has ended, no dial URI exists, the meeting starts too soon, the invitation
        /// was already sent. Only after they pass does it loop over the invitees. Each invitee is
        /// handled inside its own try block, so one failure is logged and the loop moves on. The
        /// sent flags are persisted once after the loop.
        /// </summary>
        public void SendDialinInfo(DorviLia.SMS.Library.Models.ScheduledMeeting scheduledMeeting, bool forceSend = false)
        {
            if (scheduledMeeting.meeting.endtime < DateTime.UtcNow) // avoiding to send old information about old meetings, this could happen after restart
            {
                // Marks the meeting as handled in storage without sending anything, so later calls
                // stop at the already-sent check instead of reaching this point again.
                scheduledMeetingRepository.MergeUpsert(scheduledMeeting, (x) =>
                {
                    x.InvitationSentToParticipants = true;
                });
                return;
            }

            // Both the plain URI and the gateway dial URI must be blank to abort. No flag is
            // written here, so a later call made after a URI has been assigned can still send.
            if (string.IsNullOrWhiteSpace(scheduledMeeting.URI) && string.IsNullOrEmpty(scheduledMeeting.GatewayCommonDialUri))
            {
                _logger.JalviviaDebug($"Meeting {scheduledMeeting} did not have an uri. Aborting dial-in information send");
                return;
            }

            #region Compare current time with meeting starttime using buffer
            if (AppSettings.SendDialInInfoAtStartBuffer)
            {
                // The difference is start minus now, in minutes. Example: with
                // SendDialInInfoXMinutesBeforeStart = 10 and a start 5 minutes away, 5 < 10, so
                // the send is suppressed. A meeting that has already started gives a negative
                // value and is suppressed as well.
                if ((scheduledMeeting.meeting.starttime - DateTime.UtcNow).TotalMinutes < AppSettings.SendDialInInfoXMinutesBeforeStart) // sends dialininfo before the meeting starts as specified in config
                {
                    // Only the first, unforced attempt inside the window is turned into "mark as
                    // sent and skip". A forced call skips this block and sends anyway.
                    if (!scheduledMeeting.InvitationSentToParticipants && !forceSend)
                    {
                        scheduledMeetingRepository.MergeUpsert(scheduledMeeting, (x) =>
                        {
                            x.InvitationSentToParticipants = true;
                        });
                        _logger.JalviviaInformation($"Ignoring to send reminder emails to participants since the meeting starts soon");
                        return;
                    }
                }
            }
            #endregion

            // The non-short-circuit | evaluates both operands. Either the invitation is still
            // pending, or the caller forces a resend.
            if (!scheduledMeeting.InvitationSentToParticipants | forceSend)
            {
                // Invitees are processed one at a time. Each one gets its own template choice and
                // its own recipient list of exactly one address.
                foreach (var participant in scheduledMeeting.meeting.Invitees)
                {
                    // Captured before the try block so the catch handler can still log the meeting
                    // title.
                    var meetingName = scheduledMeeting.MeetingTitle;

                    try
                    {
                        #region Verify we should send to this participant
                        // An invitee whose address matches a configured endpoint alias, compared
                        // without regard to case, is a room or VMR resource and is skipped. An
                        // unmatched invitee is skipped only if the address is empty.
                        var matchingParticipantResource = AppSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant));
                        if (matchingParticipantResource == null)
                        {
                            if (string.IsNullOrEmpty(participant)) // We need to ignore participants that are null or empty ""
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue; // We should always ignore participants that are VMR resources
                        }
                        #endregion

                        string dialininfo = "";
                        string header = "";
                        string footer = "";
                        string templatetouse = "";
                        // Set only for Connect insertion templates, and later used to stop the
                        // fallback email at the end of the calendar path.
                        bool doOnceForBasicmeetingtype = false;
                        // Records that the organizer branch ran, so the internal-guest branch
                        // below cannot overwrite the organizer's choice, even when that branch
                        // picked no template.
                        bool organizerTemplateChosen = false;

                        #region 1. Decide which tempalte to use, based on invitee and the meeting.

                        #region Organizer INTERNAL and external if the meeting is a Connect
                        // DOMAN EMAIL: Determine if INVITEE is one of the organizers internal domain set in emaildomains config setting.

                        if ((AppSettings.SendDialInInfoToOrganizer && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.PhysicalMeeting ||
                            scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.HybridMeeting
                                ))
                            || (AppSettings.SendDialInInfoToOrganizerStaticVMR && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR)
                            || (AppSettings.SendDialInInfoToOrganizerSkype && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype))
                            || (AppSettings.SendDialInInfoToOrganizerWebex && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex))
                            || (AppSettings.InsertCONNECTInviteTemplate && scheduledMeeting.BasicMeetingType.IsSupportedByConnect())
                            ||(AppSettings.SendDialInInfoToOrganizerZoom && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
                            )
                        {
                            // The settings condition above enables organizer handling per meeting
                            // type. Here the invitee must also be the organizer, compared as an
                            // exact case-sensitive string, and must belong to one of the
                            // configured internal EmailDomains.
                            if (participant == scheduledMeeting.meeting.organizer_email &&
                           AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participant)))
                            {
                                organizerTemplateChosen = true;

                                // The branches are tried top to bottom. Physical and hybrid
                                // meetings come first, then static VMR, Webex and Zoom, then
                                // Skype, and only after those the Connect-supported types.
                                if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.PhysicalMeeting ||
                                scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.HybridMeeting)

                                {
                                    templatetouse = "organizerInvite.html";
                                }

                                else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR || 
                                    scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex ||                                                                
                                    scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Zoom)

                                {
                                    // Static VMR, Webex and Zoom meetings all share this organizer
                                    // template.
                                    templatetouse = "organizerInviteStaticVMR.html";
                                }

                                else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype)
                                {
                                    templatetouse = "organizerInviteSkype.html";
                                }
                                else if (scheduledMeeting.BasicMeetingType.IsSupportedByConnect()
                                    && !string.IsNullOrEmpty(scheduledMeeting.GatewayCommonDialUri)
                                    && AppSettings.UpdateSendersCalendar
                                    )
                                {
                                    // Marks this as an insertion template. If the calendar update
                                    // later fails, no fallback email is sent for it.
                                    doOnceForBasicmeetingtype = true;
                                    switch (scheduledMeeting.BasicMeetingType)
                                    {
                                        case Basicmeetingtype.BasicmeetingtypeEnum.Teams:
                                        case Basicmeetingtype.BasicmeetingtypeEnum.TeamsInterop:
                                            templatetouse = "teamsInsertionTemplate.html";
                                            break;
                                        case Basicmeetingtype.BasicmeetingtypeEnum.Meet:
                                            templatetouse = "googleMeetInsertionTemplate.html";
                                            break;
                                        case Basicmeetingtype.BasicmeetingtypeEnum.Zoom:
                                            templatetouse = "zoomInsertionTemplate.html";
                                            break;
                                        case Basicmeetingtype.BasicmeetingtypeEnum.Custom:
                                        default:
                                            // A null template name is caught by the whitespace
                                            // check after the selection, so Custom and unlisted
                                            // Connect types send nothing.
                                            templatetouse = null;
                                            break;
                                    }
                                }
                            }
                        }
                        #endregion

                        #region Insert external invite info in meeting that is Connect meeting type
                        // If INVITEE is not one of the organizers internal domain set in emaildomains config setting.
                        if ((AppSettings.SendDialInInfoToExternalGuests && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.PhysicalMeeting ||
                            scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.HybridMeeting
                                ))
                            || (AppSettings.SendDialInInfoToExternalGuestsStaticVMR && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR)
                            || (AppSettings.SendDialInInfoToExternalGuestsSkype && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype))
                            || (AppSettings.SendDialInInfoToExternalGuestsWebex && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex))
                            || (AppSettings.SendDialInInfoToExternalGuestsZoom) && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Zoom
                            )
                        {
                            // This branch requires the invitee's domain to be outside
                            // EmailDomains. The organizer branch required it to be inside, so an
                            // external template can never replace an organizer template.
                            if (!(AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participant))))
                            {
                                if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.PhysicalMeeting ||
                                scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.HybridMeeting)
                                {
                                    // External physical and hybrid meeting invitees get this
                                    // template; the other supported types map below as in the
                                    // organizer chain.
                                    templatetouse = "externalInvite.html";
                                }
                                else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR ||
                                    scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex ||                                   
                                    scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
                                {
                                    templatetouse = "externalInviteStaticVMR.html";
                                }
                                else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype)
                                {
                                    templatetouse = "externalInviteSkype.html";
                                }
                            }
                        }
                        #endregion

                        #region Insert internal invite info in meeting that is Connect meeting type
                        // If INVITEE is one of the organizers internal domain set in emaildomains config setting.
                        if (!organizerTemplateChosen && ((AppSettings.SendDialInInfoToInternalGuests && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.PhysicalMeeting || scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.HybridMeeting))
                            || (AppSettings.SendDialInInfoToInternalGuestsStaticVMR && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR)
                            || (AppSettings.SendDialInInfoToInternalGuestsSkype && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype))
                            || (AppSettings.SendDialInInfoToInternalGuestsWebex && (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex))
                            || (AppSettings.SendDialInInfoToInternalGuestsZoom && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Zoom)))
                        {
                            // Runs only for invitees in an internal domain who were not matched as
                            // organizer. Example: a colleague in the same domain receives
                            // internalInvite.html for a hybrid meeting when
                            // SendDialInInfoToInternalGuests is on.
                            if (AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participant)))
                            {
                                if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.PhysicalMeeting ||
                                scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.HybridMeeting)
                                {
                                    templatetouse = "internalInvite.html";
                                }
                                else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR ||
                                    scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex ||                                
                                    scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
                                {
                                    // Static VMR, Webex and Zoom again share one template,
                                    // matching the organizer and external branches.
                                    templatetouse = "internalInviteStaticVMR.html";
                                }
                                else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype)
                                {
                                    templatetouse = "internalInviteSkype.html";
                                }
                            }
                        }
                        #endregion

                        #endregion

                        // Reached with an empty or null name whenever no branch above matched, for
                        // example when the setting for this type and audience is off.
                        if (string.IsNullOrWhiteSpace(templatetouse))
                        {
                            // We missed to send to someone
                            continue;
                        }
                        else
                        {
                            _logger.JalviviaDebug($"Preparing dial-in-info with template: {templatetouse} for meeting: {scheduledMeeting.MeetingTitle}");

                            // A named template that the provider cannot supply also skips this
                            // invitee, with no error logged.
                            dialininfo = this.TemplateProvider.GetTemplate(templatetouse);

                            if (string.IsNullOrEmpty(dialininfo))
                            {
                                continue;
                            }

                            // Header and footer are optional. Either may come back empty, and
                            // every later use checks for that before touching them.
                            header = this.TemplateProvider.GetTemplate("fallbackHeader.html");
                            footer = this.TemplateProvider.GetTemplate("recordingFooter.html");
                        }

                        #region 2. Prepare message and participants list
                        // Email prepare
                        var invitee = participant;
                        try
                        {
                            // An address without "@" makes IndexOf return -1, so Substring throws;
                            // the exception is swallowed and the full address is kept as the name.
                            invitee = participant.Substring(0, participant.IndexOf("@"));
                            invitee = invitee.Replace(".", " ");
                            invitee = invitee.Replace("_", " ");
                        }
                        catch (Exception) { }

                        // Replace corresponding items in template
                        if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Skype)
                        {
                            // The entry point may be absent. The null-conditional calls then yield
                            // null, and string.Replace with a null replacement removes the token
                            // instead of failing.
                            var meetingEntrypoint = scheduledMeeting.CoreMeeting?.MeetingEntrypoint;

                            // Skype-specific tokens are replaced before the generic token pass, in
                            // the body, the header and the footer alike.
                            dialininfo = dialininfo.Replace("%SkypeGRUU%", meetingEntrypoint?.GetAdditionalDataValue("SkypeGRUU"));
                            dialininfo = dialininfo.Replace("%SkypeConferenceId%", meetingEntrypoint?.VideoConferenceId);
                            dialininfo = dialininfo.Replace("%SkypeURL%", meetingEntrypoint?.MeetingUrl);

                            if (!string.IsNullOrEmpty(header))
                            {
                                header = header.Replace("%SkypeGRUU%", meetingEntrypoint?.GetAdditionalDataValue("SkypeGRUU"));
                                header = header.Replace("%SkypeConferenceId%", meetingEntrypoint?.VideoConferenceId);
                                header = header.Replace("%SkypeURL%", meetingEntrypoint?.MeetingUrl);
                            }
                            if (!string.IsNullOrEmpty(footer))
                            {
                                footer = footer.Replace("%SkypeGRUU%", meetingEntrypoint?.GetAdditionalDataValue("SkypeGRUU"));
                                footer = footer.Replace("%SkypeConferenceId%", meetingEntrypoint?.VideoConferenceId);
                                footer = footer.Replace("%SkypeURL%", meetingEntrypoint?.MeetingUrl);
                            }
                        }
                        else if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Webex)
                        {
                            if (!string.IsNullOrEmpty(dialininfo))
                            {
                                var meetingEntrypoint = scheduledMeeting.CoreMeeting?.MeetingEntrypoint;

                                // Webex meetings only need the conference id filled; the header
                                // and footer are left to the generic pass.
                                dialininfo = dialininfo.Replace("%WebexConferenceId%", meetingEntrypoint?.VideoConferenceId);
                            }
                        }
                        
                        // Tokens are filled first from the inner meeting, then from the
                        // scheduled-meeting wrapper, and %invitee% last with the derived display
                        // name.
                        dialininfo = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(dialininfo, scheduledMeeting.meeting);
                        dialininfo = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(dialininfo, scheduledMeeting);
                        dialininfo = dialininfo.Replace("%invitee%", invitee);

                        if (!string.IsNullOrEmpty(header))
                        {
                            // The header gets the same three-step token pass as the body, so it
                            // reads the same if it is prepended in the fallback path.
                            header = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(header, scheduledMeeting.meeting);
                            header = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(header, scheduledMeeting);
                            header = header.Replace("%invitee%", invitee);
                        }
                        if (!string.IsNullOrEmpty(footer))
                        {
                            footer = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(footer, scheduledMeeting.meeting);
                            footer = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(footer, scheduledMeeting);
                            footer = footer.Replace("%invitee%", invitee);
                        }

                        // The footer is added only when one of the meeting's room participants is
                        // the configured recording resource account, compared without regard to
                        // case.
                        if (!string.IsNullOrEmpty(footer))
                        {
                            if (scheduledMeeting.GetMeetingRoomParticipants(AppSettings).Any(x => x.EmailAddress.EqualsIgnoreCase(AppSettings.recordingResourceAccount)))
                                dialininfo = dialininfo + footer; // If there is a recorder, add the recording disclaimer.
                        }

                        // Each message goes to the current invitee only, never to the whole
                        // invitee list at once.
                        var recipients = new List<string>();
                        recipients.Add(participant);
                        #endregion
                        #region 3. Send message if participant is an INVITEE and not a configured Room, or update sender's calendar.
                        ///////////////////////////////////////
                        // Start or Update (on a per INVITEE) //
                        ///////////////////////////////////////
                        if (!AppSettings.UpdateSendersCalendar)
                        {
                            #region OLD WAY - Send dial-in info as an email.
                            // Send message
                            Msg.SendMessage(scheduledMeeting.meeting.subject, dialininfo, recipients, true, System.Net.Mail.MailPriority.Normal);
                            // Success is logged per invitee; a failure throws into the per-invitee
                            // catch, and the loop continues with the next invitee.
                            _logger.JalviviaInformation($"Dial-in information for meeting '{meetingName}' emailed to {participant}.");
                            #endregion
                        }
                        else
                        {
                            #region NEW Way - Update meeting if organizer's email domain is in the emaildomains config setting.
                            // In calendar-update mode only the internal organizer's iteration does
                            // anything. For every other invitee the text is prepared but nothing
                            // is sent.
                            if (participant == scheduledMeeting.meeting.organizer_email &&
                                         AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participant)))
                            {
                                // Both flags are filled by the calendar call. calendarUpdated is
                                // true only when the calendar entry was changed, not when it was
                                // merely found to be correct.
                                bool calendarUpdated = false;
                                bool success = false; // true = core.meeting.vmnr was updated and a new update must be sent to all participants

                                // Disposing the profiler step at the end of the using block closes
                                // the timing around the calendar call.
                                using (_joinMiniProfiler.Step("VerifyAndUpdateCalendarWithDialInInfo"))
                                {
                                    // The prepared dial-in text, without header, is what gets
                                    // written into the organizer's calendar.
                                    success = CalendarAPI.VerifyAndUpdateCalendarWithDialInInfo(AppSettings, scheduledMeeting, dialininfo, out calendarUpdated);
                                }

                                if (success)
                                {
                                    if (calendarUpdated)
                                    {
                                        _logger.JalviviaInformation($"Dial-in information for meeting '{meetingName}' added to organizer's ({participant}) calendar and resent to invitees.");

                                        // A host PIN email goes out only after an actual calendar
                                        // change, and only when the meeting has a non-blank host
                                        // PIN.
                                        if (!string.IsNullOrWhiteSpace(scheduledMeeting.HostPin))
                                        {
                                            sendHostPinEmail(scheduledMeeting, participant);
                                        }
                                    }
                                    else
                                    {
                                        _logger.JalviviaInformation($"Dial-in information for meeting '{meetingName}' verified ok organizer's ({participant}) calendar.");
                                    }

                                    // Set on the in-memory object only. It reaches storage through
                                    // the merge after the loop, and until then later calls still
                                    // treat the invitation as pending.
                                    scheduledMeeting.InvitationSentToParticipants = true; // means success
                                }
                                else
                                {
                                    // On calendar failure the organizer gets at most one fallback
                                    // email per meeting. Its flag is persisted after the loop, so
                                    // retries still try the calendar but do not email again.
                                    if (!scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer)
                                    {
                                        if (!doOnceForBasicmeetingtype)
                                        {
                                            if (!string.IsNullOrEmpty(header))
                                            {
                                                // Only the fallback email carries the header, placed
                                                // in front of the body.
                                                dialininfo = header + dialininfo;
                                            }
                                            else
                                            {
                                                _logger.JalviviaInformation($"Header is empty for meeting '{scheduledMeeting.MeetingTitle}'");
                                            }

                                            // Send message
                                            Msg.SendMessage(scheduledMeeting.meeting.subject, dialininfo, recipients, true, System.Net.Mail.MailPriority.Normal);

                                            // Not set for insertion templates or for an empty
                                            // template, so those cases stay eligible on later
                                            // calls.
                                            scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer = true;
                                            _logger.JalviviaInformation($"Dial-in information for meeting '{meetingName}' emailed to {participant}.");
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with the meeting title and the invitee, and the
                        // loop goes on to the next invitee.
                        _logger.JalviviaError(ex, $"ERROR: Failed in sending dial-in information for meeting '{meetingName}' emailed to {participant}.");
                    }
                }

                // In email mode the meeting counts as sent after one pass, even if some invitees
                // failed and were only logged. In calendar mode the flag was set above, only on
                // success.
                if (!AppSettings.UpdateSendersCalendar)
                {
                    scheduledMeeting.InvitationSentToParticipants = true;
                }

                // Writes both flags from the in-memory object into storage. This is the only point
                // where the results of the loop are persisted.
                scheduledMeetingRepository.MergeUpsert(scheduledMeeting, (x) =>
                {
                    x.InvitationSentToParticipants = scheduledMeeting.InvitationSentToParticipants;
                    x.InvitationSentToParticipantsAtStartupBuffer = scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer;
                });
            }
        }

        /// <summary>
        /// Sends the host PIN template to the organizer whose calendar was just updated. It has no
        /// try block of its own, so a failure propagates to the per-invitee catch in
        /// SendDialinInfo.
        /// </summary>
        private void sendHostPinEmail(DorviLia.SMS.Library.Models.ScheduledMeeting scheduledMeeting, string participant)
        {
            string templatetouse = "hostPin.html";
            string hostpininfo = "";

            _logger.JalviviaDebug($"Preparing host pin template: {templatetouse} for meeting: {scheduledMeeting.MeetingTitle}");

            // Email prepare
            var invitee = participant;
            try
            {
                // Same display-name rule as in SendDialinInfo: the part before "@" with dots and
                // underscores turned into spaces, or the whole address when "@" is missing.
                invitee = participant.Substring(0, participant.IndexOf("@"));
                invitee = invitee.Replace(".", " ");
                invitee = invitee.Replace("_", " ");
            }
            catch (Exception) { }

            hostpininfo = this.TemplateProvider.GetTemplate(templatetouse);
            // A missing hostPin template ends the call with nothing sent and nothing logged.
            if(string.IsNullOrEmpty(hostpininfo))
                return;

            // Replace corresponding items in template
            hostpininfo = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(hostpininfo, scheduledMeeting.meeting);
            // Token order matches the dial-in flow: inner meeting first, then the scheduled
            // meeting, then %invitee%.
            hostpininfo = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(hostpininfo, scheduledMeeting);
            hostpininfo = hostpininfo.Replace("%invitee%", invitee);

            var recipients = new List<string>();
            recipients.Add(participant);

            Msg.SendMessage(scheduledMeeting.meeting.subject, hostpininfo, recipients, true, System.Net.Mail.MailPriority.Normal);
            _logger.JalviviaInformation($"Host pin information for meeting '{scheduledMeeting.MeetingTitle}' emailed to {participant}");
        }

        /// <summary>
        /// Tells the organizer about an invitee who did not show. The body comes from a fixed
        /// template with tokens filled from both meeting objects, the invitee and a reject token. A
        /// missing organizer address or template returns quietly, but send failures are not caught
        /// here and reach the caller.
        /// </summary>
        public void SendMessageToOrganizerAboutNoShow(DorviLia.SMS.Library.Models.ScheduledMeeting scheduledMeeting, string participant, string rejecttoken)
        {
            if (string.IsNullOrEmpty(scheduledMeeting.meeting.organizer_email))
                return;

            var template = this.TemplateProvider.GetTemplate("notifyOrganizerAboutNoShow.html");
            if (string.IsNullOrEmpty(template))
                return;

            template = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(template, scheduledMeeting.meeting);
            template = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(template, scheduledMeeting);
            // Unlike the dial-in email, %invitee% here is the participant string exactly as passed
            // in, not a derived display name.
            template = template.Replace("%invitee%", participant);
            template = template.Replace("%rejecttoken%", rejecttoken);

            var recipients = new List<string>();
            recipients.Add(scheduledMeeting.meeting.organizer_email);

            // Send message
            Msg.SendMessage(scheduledMeeting.meeting.subject, template, recipients, true, System.Net.Mail.MailPriority.Normal);
            _logger.JalviviaInformation($"No show information for meeting '{scheduledMeeting.MeetingTitle}' emailed to {scheduledMeeting.meeting.organizer_email}");
        }

        /// <summary>
        /// Tells the organizer that a room is incompatible, with a suggestion text added through
        /// the token replacer. It uses a fixed subject instead of the meeting subject, logs
        /// nothing, and lets send failures reach the caller.
        /// </summary>
        public void SendMessageToOrganizerAboutIncompatibleRoom(DorviLia.SMS.Library.Models.ScheduledMeeting scheduledMeeting, string participant, string suggestion)
        {
            if (string.IsNullOrEmpty(scheduledMeeting.meeting.organizer_email))
                return;

            var template = this.TemplateProvider.GetTemplate("notifyOrganizerAboutIncompatibleRoom.html");
            if (string.IsNullOrEmpty(template))
                return;

            template = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(template, scheduledMeeting.meeting);
            template = this.templateTokenReplacer.ReplaceMessageTemplateTokensForObject(template, scheduledMeeting);
            // The suggestion goes through the token replacer's named-token method rather than a
            // literal %...% string replacement like the invitee token below it.
            template = this.templateTokenReplacer.Replace(template, "suggestion", suggestion);
            template = template.Replace("%invitee%", participant);

            Msg.SendMessage("Incompatible room", template, new List<string>{scheduledMeeting.meeting.organizer_email}, true, System.Net.Mail.MailPriority.Normal);
        }
    }
}
