/*
 * Flags that choose who gets dial-in information (the organizer, internal guests and external
 * guests) and for which meeting kind, with a separate switch for each platform variant. By
 * default, sending at the start buffer and to the organizer are on and the send time is ten
 * minutes before start; every other recipient flag starts off. The Display names give the labels
 * used for these fields in validation messages and forms.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.SourceGenerator;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
	public class DialInConfig
	{
		[Display(Name = "Send dial-in info at start buffer")]
		public bool SendAtStartBuffer { get; set; } = true;

		[Display(Name = "Send dial-in info to organizer")]
		public bool Organizer { get; set; } = true;

		[Display(Name = "Send dial-in info to internal guests")]
		public bool InternalGuests { get; set; }

		[Display(Name = "Send dial-in info to internal guests (Skype)")]
		public bool InternalGuestsSkype { get; set; }

		[Display(Name = "Send dial-in info to internal guests (Static VMR)")]
		public bool InternalGuestsStaticVmr { get; set; }

		[Display(Name = "Send dial-in info to external guests")]
		public bool ExternalGuests { get; set; }

		[Display(Name = "Send dial-in info to external guests (Skype)")]
		public bool ExternalGuestsSkype { get; set; }

		[Display(Name = "Send dial-in info to external guests (Static VMR)")]
		public bool ExternalGuestsStaticVmr { get; set; }

		[Display(Name = "Send dial-in info (minutes before start)")]
		[Range(0, int.MaxValue)]
		public int MinutesBeforeStart { get; set; } = 10;

		[Display(Name = "Send dial-in info to organizer (Skype)")]
		public bool OrganizerSkype { get; set; }

		[Display(Name = "Send dial-in info to organizer (Static VMR)")]
		public bool OrganizerStaticVmr { get; set; }

		[Display(Name = "Update sender's calendar")]
		public bool UpdateSendersCalendar { get; set; }

		[Display(Name = "Send dial-in info to organizer (Cisco Webex)")]
		public bool OrganizerWebex { get; set; }
		[Display(Name = "Send dial-in info to internal guests (Cisco Webex)")]
		public bool InternalGuestsWebex { get; set; }
		[Display(Name = "Send dial-in info to external guests (Cisco Webex)")]
		public bool ExternalGuestsWebex { get; set; }

		[Display(Name = "Send dial-in info to organizer (Zoom)")]
		public bool OrganizerZoom { get; set; }
		[Display(Name = "Send dial-in info to internal guests (Zoom)")]
		public bool InternalGuestsZoom { get; set; }
		[Display(Name = "Send dial-in info to external guests (Zoom)")]
		public bool ExternalGuestsZoom { get; set; }

		[Display(Name = "Insert CONNECT invite template")]
		public bool InsertConnectInviteTemplate { get; set; }
	}
}
