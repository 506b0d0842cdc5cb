/*
 * Lists the known email templates in a catalog and defines the stored template model. Each catalog
 * entry holds a config id, a display name and whether a CONNECT license is needed. EmailTemplate
 * stores only ConfigId and Html. Name and RequiresConnectLicense are looked up in the catalog on
 * every read and are ignored by both JSON serializers. Validate rejects ids that are not in the
 * catalog and HTML whose JSON-escaped form is longer than the storage limit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using DorviLia.SourceGenerator;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
	public sealed record EmailTemplateDefinition(
		ConfigIds ConfigId,
		string Name,
		bool RequiresConnectLicense = false);

	public static class EmailTemplateCatalog
	{
		/// <summary>
		/// Lookups take the first entry whose ConfigId matches, so if an id appeared twice its
		/// first entry would win. Exactly three entries, the Teams, GoogleMeet and Zoom insertion
		/// templates, set RequiresConnectLicense to true.
		/// </summary>
		public static IReadOnlyList<EmailTemplateDefinition> Definitions { get; } =
		[
			new(ConfigIds.DontUnbookClicked, "Don't unbook room clicked"),
			new(ConfigIds.ErrorRecurringMeeting, "Error recurring meeting"),
			new(ConfigIds.ExternalInvite, "External invite"),
			new(ConfigIds.ExternalInviteSkype, "External invite skype"),
			new(ConfigIds.ExternalInviteStaticVmr, "External invite static vmr"),
			new(ConfigIds.EmailTemplateFallbackHeader, "Fallback header"),
			new(ConfigIds.HostPin, "Host pin"),
			new(ConfigIds.InternalInvite, "Internal invite"),
			new(ConfigIds.InternalInviteSkype, "Internal invite skype"),
			new(ConfigIds.InternalInviteStaticVmr, "Internal invite static vmr"),
			new(ConfigIds.EmailTemplateFollowUp, "Notify organizer about no show"),
			new(ConfigIds.NotifyOrganizerInvitationsShared, "Notify organizer about invitations shared from Synergy CONTROL"),
			new(ConfigIds.OrganizerInvite, "Organizer invite"),
			new(ConfigIds.OrganizerInviteSkype, "Organizer invite skype"),
			new(ConfigIds.OrganizerInviteStaticVmr, "Organizer invite static vmr"),
			new(ConfigIds.EmailTemplateRecordingFooter, "Recording footer"),
			new(ConfigIds.TeamsConnectInsertionTemplate, "CONNECT Teams insertion template", true),
			new(ConfigIds.GoogleMeetConnectInsertionTemplate, "CONNECT GoogleMeet insertion template", true),
			new(ConfigIds.ZoomConnectInsertionTemplate, "CONNECT Zoom insertion template", true),
			new(ConfigIds.EmailTemplateConnectSkypeInsertionTemplate, "Skype insertion template"),
			new(ConfigIds.EmailTemplateForwardedMeetingDeclined, "Forwarded Meeting Declined"),
			new(ConfigIds.EmailTemplateForwardedMeetingAccepted, "Forwarded Meeting Accepted"),
			new(ConfigIds.EmailTemplateIncompatibleMeetingRoom, "Incompatible Meeting Room"),
		];
	}

	public class EmailTemplate : ValidatorBase, IValidatableObject
	{
		/// <summary>
		/// 16 * 1024 is 16384 characters.
		/// </summary>
		public const int MaxHtmlLength = 16 * 1024;

		public ConfigIds ConfigId { get; set; }
		[JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
		public string Name => EmailTemplateCatalog.Definitions.FirstOrDefault(d => d.ConfigId == ConfigId)?.Name ?? ConfigId.ToString();
		[JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
		public bool RequiresConnectLicense => EmailTemplateCatalog.Definitions.FirstOrDefault(d => d.ConfigId == ConfigId)?.RequiresConnectLicense ?? false;

		/// <summary>
		/// StringLength checks the raw length; Validate also checks the escaped length, which can
		/// be longer.
		/// </summary>
		[StringLength(MaxHtmlLength)]
		[StigInputValidation]
		[Display(Name = "HTML template")]
		public string Html { get; set; } = string.Empty;

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			if (!EmailTemplateCatalog.Definitions.Any(d => d.ConfigId == ConfigId))
				yield return new("Unknown email template.", [nameof(ConfigId)]);
			// Serializing adds two quote characters and escapes characters such as quotes and
			// backslashes. For example, 16383 plain characters become 16385 and fail, although
			// StringLength accepts them.
			if (JsonConvert.SerializeObject(Html).Length > MaxHtmlLength)
				yield return new(
					$"HTML template exceeds the {MaxHtmlLength}-character storage limit, including JSON escaping.",
					[nameof(Html)]);
		}

		/// <summary>
		/// Only ConfigId and Html are hashed, because Name and RequiresConnectLicense are derived
		/// from ConfigId.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(ConfigId, Html);
	}
}
