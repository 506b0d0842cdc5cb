/*
 * Gathers settings from bootstrap data, core configuration and config-library connection settings
 * into one mutable object. The lists start empty and a few defaults are set, so readers can walk
 * Rooms and VideoSystems without null checks.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Config.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using DorviLia.Config.Library.Models.ViewModels;
using RoomsViewModel = DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.EndpointLogistics.Models
{
	public class ConfigModel
	{
		// From Appliance.Core bootstrap data
		public BootstrapPersistentData? bootstrapData { get; set; }

		// From Appliance.Core config
		public List<RoomsViewModel> Rooms { get; set; } = new List<RoomsViewModel>();
		public List<VideoSystemViewModel> VideoSystems { get; set; } = new List<VideoSystemViewModel>();

		// From Config.Library config
		public WebexConnection? WebexConnection { get; set; }
		public CalendarConnectionTypeViewModel? BookingGraphCredentials { get; set; }
		public CalendarConnectionTypeViewModel? BotGraphCredentials { get; set; }

		public bool DialOutEnabled { get; set; }
		public bool BookingMacroEnabled { get; set; }

		/// <summary>
		/// The buffer minutes default to 10 each, and the subject defaults to "Ad-hoc Booking",
		/// until they are set otherwise.
		/// </summary>
		public int BufferStartMinutes { get; set; } = 10;
		public int BufferEndMinutes { get; set; } = 10;
		public string BookingSubject { get; set; } = "Ad-hoc Booking";

		// Proxy configuration, must match Config.Library version
		public string? ProxyServerAddress { get; set; }
		/// <summary>
		/// The port is kept as a string, so any numeric parsing is left to the consumer.
		/// </summary>
		public string? ProxyServerPort { get; set; }
		public string? ProxyServerUsername { get; set; }
		public string? ProxyServerPassword { get; set; }

		public bool UseProxyForSynergyCloud { get; set; }
		public bool UseProxyForWebex { get; set; }
		public bool UseProxyServerCalendars { get; set; }

		// Endpoint Logistics configs
		public VideoMeetingType PreferedMeetingType { get; set; }
		/// <summary>
		/// The nullable settings stay null when they are not configured; only the booleans and the
		/// enum fall back to their type defaults.
		/// </summary>
		public string? MacroActOnBehalfOfEmail { get; set; }
		public bool UseFedRampWebex { get; set; }
		public string? MicrosoftGraphApiUrl { get; set; }
		public string? MicrosoftGraphAuthUrl { get; set; }
	}
}
