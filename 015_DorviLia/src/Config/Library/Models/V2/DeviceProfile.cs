/*
 * Describes a device profile: macros, credentials, connectivity preferences, lobby and screen
 * setup. CreateDefaultTemplate builds the fixed default profile. The hand-written GetHashCode
 * covers Name, macros, screen setup, credentials, lobby admission and each connectivity
 * preference. It leaves out Id, DefaultTemplate, CreatedAt and UpdatedAt, so two profiles that
 * differ only in those hash alike.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DorviLia.SourceGenerator;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
	public class DeviceProfile
	{
		[SelectiveHashOrderBy]
		public string Id { get; set; }

		public bool DefaultTemplate { get; set; }

		[StringLength(256)]
		public string Name { get; set; }

		[SelectiveHashIgnore]
		public DateTimeOffset CreatedAt { get; set; }
		[SelectiveHashIgnore]
		public DateTimeOffset UpdatedAt { get; set; }

		[SelectiveHashIgnore]
		public bool GoMacro { get; set; }
		public bool JoinByIdMacro { get; set; }
		public bool ConnectControlMacro { get; set; }

		[SelectiveHashIgnore]
		[StringLength(256)]
		public string Username { get; set; }

		[SelectiveHashIgnore]
		[StringLength(256)]
		public string Password { get; set; }

		public List<ConnectivityType> ConnectivityPreferences { get; set; }

		public bool LobbyAutoAdmit { get; set; }

		public DualScreenOptions ScreenSetup { get; set; }

		/// <summary>
		/// The default template has Id "default" and Name "Default". Every other property keeps its
		/// type default, so ConnectivityPreferences is null and ScreenSetup is its default value.
		/// </summary>
		public static DeviceProfile CreateDefaultTemplate() =>
			new()
			{
				Id = "default",
				DefaultTemplate = true,
				Name = "Default",
			};

		public override int GetHashCode()
		{
			HashCode hash = new();
			hash.Add(Name);
			hash.Add(GoMacro);
			hash.Add(JoinByIdMacro);
			hash.Add(ConnectControlMacro);
			hash.Add(ScreenSetup);
			hash.Add(Username);
			hash.Add(Password);
			hash.Add(LobbyAutoAdmit);
			// A null list adds nothing, so null and an empty list give the same hash. Otherwise
			// preferences are added in list order, so reordering them changes the hash.
			if (ConnectivityPreferences != null)
				foreach (var connectivityPreference in ConnectivityPreferences)
					hash.Add(connectivityPreference);
			return hash.ToHashCode();
		}
	}
}
