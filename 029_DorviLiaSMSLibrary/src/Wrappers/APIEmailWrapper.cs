/*
 * Emails meeting dial-in invitations. Each recipient is sorted into one of three groups: internal
 * organizer, external invitee or internal invitee. Internal means the address's domain is in the
 * configured EmailDomains. The group and the meeting type pick an HTML template, and its tokens
 * are filled from the meeting data before the template provider's output goes to the message
 * manager. SendOrResendInvitationToParticipants is the per-recipient loop: it skips endpoint
 * aliases, empty addresses and recipients with no usable template, and it catches each recipient's
 * failure so the remaining addresses are still mailed. A second path sends the organizer a
 * numbered summary of who received the dial-in details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Integrations;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.Wrappers;

public class APIEmailWrapper
{
	private readonly Microsoft.Extensions.Logging.ILogger<APIEmailWrapper> _logger;

	private IMessageManager Msg;

	private readonly ITemplateProvider templateProvider;

	private readonly TemplateTokenReplacer templateTokenReplacer;

	/// <summary>
	/// Supplies the endpoint alias list and the internal EmailDomains list used to classify every
	/// recipient address.
	/// </summary>
	private ApplicationSettings AppSettings;

	public APIEmailWrapper(Microsoft.Extensions.Logging.ILogger<APIEmailWrapper> logger, ApplicationSettings appsettings, IMessageManager msg, ITemplateProvider templateProvider, TemplateTokenReplacer templateTokenReplacer)
	{
		_logger = logger;
		AppSettings = appsettings;
		Msg = msg;
		this.templateProvider = templateProvider;
		this.templateTokenReplacer = templateTokenReplacer;
	}

	private bool ParticipantEmailIsEndPointAlias(string participantEmail)
	{
		return AppSettings.endpoints.Find((Endpoint x) => x.Alias.EqualsIgnoreCase(participantEmail)) != null;
	}

	private bool OrganizerIsInternalPerson(ScheduledMeeting scheduledMeeting, string participantEmail)
	{
		if (participantEmail == scheduledMeeting.meeting.organizer_email && AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participantEmail)))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// External means the domain taken from the address is absent from EmailDomains; this is
	/// checked before the internal-invitee test in the send loop.
	/// </summary>
	private bool ParticipantIsExternalInvitee(ScheduledMeeting scheduledMeeting, string participantEmail)
	{
		if (!AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participantEmail)))
		{
			return true;
		}
		return false;
	}

	private bool ParticipantIsInternalInvitee(ScheduledMeeting scheduledMeeting, string participantEmail)
	{
		if (AppSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(participantEmail)))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// BlueJeansNoEPM and Zoom share the generic template, the three Webex variants use the static
	/// VMR template, and Skype has its own. Any other type logs a warning and returns
	/// internalInvite.html, so the recipient still gets an email.
	/// </summary>
	private string SelectEmailTemplateForExternalParticipant(ScheduledMeeting scheduledMeeting)
	{
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.BlueJeansNoEPM || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
		{
			return "externalInvite.html";
		}
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Webex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticWebex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticH323Webex)
		{
			return "externalInviteStaticVMR.html";
		}
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Skype)
		{
			return "externalInviteSkype.html";
		}
		_logger.JalviviaWarning("Could not find template for external participant. Defaulting to template.", null);
		return "internalInvite.html";
	}

	private string SelectEmailTemplateForInternalParticipant(ScheduledMeeting scheduledMeeting)
	{
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.BlueJeansNoEPM || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
		{
			return "internalInvite.html";
		}
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Webex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticWebex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticH323Webex)
		{
			return "internalInviteStaticVMR.html";
		}
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Skype)
		{
			return "internalInviteSkype.html";
		}
		_logger.JalviviaWarning("Could not find template for internal participant. Defaulting to template.", null);
		return "internalInvite.html";
	}

	/// <summary>
	/// Unlike the participant selectors, an unknown meeting type logs an error and returns an empty
	/// name. The send loop treats that as a reason to skip the organizer.
	/// </summary>
	private string SelectEmailTemplateForMeetingOrganizer(ScheduledMeeting scheduledMeeting)
	{
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.BlueJeansNoEPM || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
		{
			return "organizerInvite.html";
		}
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Webex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticWebex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticH323Webex)
		{
			return "organizerInviteStaticVMR.html";
		}
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Skype)
		{
			return "organizerInviteSkype.html";
		}
		_logger.JalviviaError("Could not find template for the meeting organizer", null);
		return "";
	}

	private string GetPariticpantNameFromEmail(string participantEmail)
	{
		return participantEmail.Substring(0, participantEmail.IndexOf("@")).Replace(".", " ").Replace("_", " ");
	}

	/// <summary>
	/// Tokens are replaced from the meeting object first and then from the scheduled meeting, so a
	/// token both objects can fill takes the meeting's value. %invitee% is substituted last. The
	/// header and footer builders follow the same order.
	/// </summary>
	private string BodyBuilder(ScheduledMeeting scheduledMeeting, string participantName, string bodyFromTemplate)
	{
		string text = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(bodyFromTemplate, scheduledMeeting.meeting);
		text = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(text, scheduledMeeting);
		return text.Replace("%invitee%", participantName);
	}

	private string HeaderBuilder(ScheduledMeeting scheduledMeeting, string participantName, string headerTemplate)
	{
		string text = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(headerTemplate, scheduledMeeting.meeting);
		text = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(text, scheduledMeeting);
		return text.Replace("%invitee%", participantName);
	}

	private string RecordingFooterBuilder(ScheduledMeeting scheduledMeeting, string participantName, string recordingFooterTemplate)
	{
		string text = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(recordingFooterTemplate, scheduledMeeting.meeting);
		text = templateTokenReplacer.ReplaceMessageTemplateTokensForObject(text, scheduledMeeting);
		return text.Replace("%invitee%", participantName);
	}

	/// <summary>
	/// Every message is sent as an HTML body at normal priority.
	/// </summary>
	private void SendMessage(string subject, string body, List<string> addressList)
	{
		Msg.SendMessage(subject, body, addressList, isBodyHtml: true, MailPriority.Normal);
	}

	private string NotifyOranizerBodyBuilder(ScheduledMeeting scheduledMeeting, string body, List<string> emailListOfPostInitInvitees)
	{
		string text = "";
		string encodedSubject = WebUtility.HtmlEncode(scheduledMeeting.meeting.subject ?? "");
		string encodedStart = WebUtility.HtmlEncode(scheduledMeeting.meeting.starttime.ToString());
		string value = $"<h3>Dial-in information for the meeting '{encodedSubject}' which starts at '{encodedStart}' has been sent to following persons:</h3> <br /> \n <br /> \n <br />";
		text += value;
		string organizer_email = scheduledMeeting.meeting.organizer_email;
		int num = 1;
		foreach (string item in emailListOfPostInitInvitees)
		{
			string arg = item.ToLower();
			if (arg.Equals(organizer_email))
			{
				text += $"{num}. The meeting organizer:  <b>{WebUtility.HtmlEncode(organizer_email)}</b> <br />";
			}
			else
			{
				text += $"{num}. <b>{WebUtility.HtmlEncode(arg)}</b> <br />";
			}
			num++;
		}
		// The template body is appended after the generated list, so its tokens are replaced
		// together with the heading text.
		text = text + "<br /> <br /> " + body + " <br /> <br />";
		// Regex.Replace treats "$" in the replacement text as a group reference, so each "$" is
		// doubled to keep it literal.
		text = Regex.Replace(text, "\\%subject\\%", encodedSubject.Replace("$", "$$"));
		text = Regex.Replace(text, "\\%meetingStart\\%", encodedStart.Replace("$", "$$"));
		// %sharedWith% lists the addresses in their original case, HTML-encoded and joined by ",
		// ", unlike the lowercased numbered list.
		text = Regex.Replace(text, "\\%sharedWith\\%", string.Join(", ", emailListOfPostInitInvitees.Select((string e) => WebUtility.HtmlEncode(e))).Replace("$", "$$"));
		return text;
	}

	/// <summary>
	/// Sends nothing when there is no organizer address or the summary template is empty. The mail
	/// subject is the raw meeting subject, not the encoded one.
	/// </summary>
	public void SendMessageToNotifyMeetingOrganizer(ScheduledMeeting scheduledMeeting, List<string> emailListOfPostInitInvitees)
	{
		if (string.IsNullOrEmpty(scheduledMeeting.meeting.organizer_email))
		{
			return;
		}
		List<string> list = new List<string>();
		list.Add(scheduledMeeting.meeting.organizer_email);
		string template = templateProvider.GetTemplate("notifyOrganizerAboutPostInitInviteesTemplate.html");
		if (!string.IsNullOrEmpty(template))
		{
			template = NotifyOranizerBodyBuilder(scheduledMeeting, template, emailListOfPostInitInvitees);
			SendMessage(scheduledMeeting.meeting.subject, template, list);
		}
	}

	public void SendOrResendInvitationToParticipants(ScheduledMeeting scheduledMeeting, List<string> emailListOfPostInitInvitees)
	{
		// For a meeting that has already ended, no emails are sent, but the flag is still set so
		// the meeting counts as handled.
		if (scheduledMeeting.meeting.endtime < DateTime.UtcNow)
		{
			scheduledMeeting.InvitationSentToParticipants = true;
			return;
		}
		foreach (string item in emailListOfPostInitInvitees)
		{
			// Every recipient gets the same subject, MeetingTitle; it is also used in the error
			// log.
			string subject = scheduledMeeting.MeetingTitle;
			try
			{
				// The alias lookup runs before the empty check.
				if (ParticipantEmailIsEndPointAlias(item) || string.IsNullOrEmpty(item))
				{
					continue;
				}
				string text = "";
				// Only the six meeting types listed in BuildInviteFromTemplate take the template
				// path; any other type sends the stored invitebody.
				if (BuildInviteFromTemplate(scheduledMeeting))
				{
					string text2 = "";
					string text3 = "";
					string text4 = "";
					// The order of these checks matters. The internal organizer is tested first;
					// otherwise an external domain wins; otherwise the address is an internal
					// invitee. If no branch matches, text4 stays empty.
					if (OrganizerIsInternalPerson(scheduledMeeting, item))
					{
						text4 = SelectEmailTemplateForMeetingOrganizer(scheduledMeeting);
					}
					else if (ParticipantIsExternalInvitee(scheduledMeeting, item))
					{
						text4 = SelectEmailTemplateForExternalParticipant(scheduledMeeting);
					}
					else if (ParticipantIsInternalInvitee(scheduledMeeting, item) && !OrganizerIsInternalPerson(scheduledMeeting, item))
					{
						text4 = SelectEmailTemplateForInternalParticipant(scheduledMeeting);
					}
					// An empty template name (an organizer with an unknown meeting type, or no
					// matching branch) skips this recipient. An empty template file does the same.
					if (string.IsNullOrWhiteSpace(text4) || string.IsNullOrEmpty(text4))
					{
						continue;
					}
					text = templateProvider.GetTemplate(text4);
					if (string.IsNullOrEmpty(text))
					{
						continue;
					}
					// The header and footer are filled with the same tokens and name as the body,
					// but only when their templates are non-empty.
					text2 = templateProvider.GetTemplate("fallbackHeader.html");
					text3 = templateProvider.GetTemplate("recordingFooter.html");
					string participantName = GetPariticpantNameFromEmail(item);
					text = BodyBuilder(scheduledMeeting, participantName, text);
					if (!string.IsNullOrEmpty(text2))
					{
						text2 = HeaderBuilder(scheduledMeeting, participantName, text2);
					}
					if (!string.IsNullOrEmpty(text3))
					{
						text3 = RecordingFooterBuilder(scheduledMeeting, participantName, text3);
					}
				}
				else
				{
					text = scheduledMeeting.meeting.invitebody;
				}
				List<string> addressList = new List<string> { item };
				SendMessage(subject, text, addressList);
			}
			catch (Exception ex)
			{
				// The error is logged, and the loop moves on to the next address.
				_logger.JalviviaError(ex, $"ERROR: Failed in sending or re-sending dial-in information for meeting '{subject}' emailed to {item}.", null);
			}
		}
	}

	/// <summary>
	/// Lists the meeting types whose invitations are built from templates. This list must stay in
	/// step with the type checks in the three template selectors.
	/// </summary>
	private bool BuildInviteFromTemplate(ScheduledMeeting scheduledMeeting)
	{
		if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Webex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticWebex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.BlueJeansNoEPM || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Skype || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.StaticH323Webex || scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
		{
			return true;
		}
		return false;
	}
}
